<?php
declare(strict_types=1);

/** Archivos subidos: se validan tamaño, extensión y tipo MIME y se guardan en storage/uploads, fuera de public/. */
final class Storage
{
    public const MAX_BYTES = 5 * 1024 * 1024;
    private const TYPES = [
        'pdf' => ['application/pdf'],
        'png' => ['image/png'],
        'jpg' => ['image/jpeg'],
        'jpeg' => ['image/jpeg'],
        'gif' => ['image/gif'],
        'webp' => ['image/webp'],
        'txt' => ['text/plain'],
        'csv' => ['text/csv', 'text/plain'],
        'docx' => ['application/vnd.openxmlformats-officedocument.wordprocessingml.document', 'application/zip'],
        'xlsx' => ['application/vnd.openxmlformats-officedocument.spreadsheetml.sheet', 'application/zip'],
    ];

    /** Guarda el archivo y devuelve su nombre relativo; lanza InvalidArgumentException con el motivo del rechazo. */
    public static function store(array $file, string $route): string
    {
        if ($file['error'] !== UPLOAD_ERR_OK || !is_uploaded_file($file['tmp_name'])) {
            throw new InvalidArgumentException('No se pudo recibir el archivo.');
        }
        if ($file['size'] > self::MAX_BYTES) {
            throw new InvalidArgumentException('El archivo supera el máximo de 5 MB.');
        }
        $extension = strtolower(pathinfo($file['name'], PATHINFO_EXTENSION));
        if (!isset(self::TYPES[$extension])) {
            throw new InvalidArgumentException('Tipo de archivo no permitido: ' . implode(', ', array_keys(self::TYPES)) . '.');
        }
        $mime = (new finfo(FILEINFO_MIME_TYPE))->file($file['tmp_name']);
        if (!in_array($mime, self::TYPES[$extension], true)) {
            throw new InvalidArgumentException('El contenido del archivo no corresponde a su extensión.');
        }
        $name = $route . '/' . bin2hex(random_bytes(12)) . '.' . $extension;
        if (!is_dir(dirname(self::path($name)))) {
            mkdir(dirname(self::path($name)), 0775, true);
        }
        move_uploaded_file($file['tmp_name'], self::path($name));
        return $name;
    }

    public static function path(string $name): string
    {
        if (!preg_match('~^[a-z0-9-]+/[a-f0-9]+\.[a-z0-9]+$~', $name)) {
            throw new NotFoundException('El archivo no existe.');
        }
        return APP_ROOT . '/storage/uploads/' . $name;
    }

    public static function send(string $name): void
    {
        $path = self::path($name);
        if (!is_file($path)) {
            throw new NotFoundException('El archivo no existe.');
        }
        header('Content-Type: ' . (new finfo(FILEINFO_MIME_TYPE))->file($path));
        header('Content-Disposition: attachment; filename="' . basename($path) . '"');
        header('Content-Length: ' . filesize($path));
        readfile($path);
    }
}
