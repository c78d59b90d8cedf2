<?php
declare(strict_types=1);

/** Convierte errores y excepciones en páginas de error (o JSON en la API) sin filtrar detalles fuera de depuración. */
final class ErrorHandler
{
    public static function register(bool $debug): void
    {
        set_error_handler(static function (int $level, string $message, string $file, int $line): bool {
            throw new ErrorException($message, 0, $level, $file, $line);
        });
        set_exception_handler(static fn (Throwable $error) => self::render($error, $debug));
    }

    public static function render(Throwable $error, bool $debug): void
    {
        if (PHP_SAPI === 'cli') {
            fwrite(STDERR, 'Error: ' . $error->getMessage() . PHP_EOL);
            exit(1);
        }
        $status = in_array($error->getCode(), [403, 404], true) ? $error->getCode() : 500;
        $message = $status === 500 && !$debug ? 'Se produjo un error inesperado.' : $error->getMessage();
        if ($status === 500) {
            error_log((string)$error);
        }
        while (ob_get_level() > 0) {
            ob_end_clean();
        }
        if (str_starts_with((string)($_GET['r'] ?? ''), 'api/')) {
            Ui::json(['errors' => ['general' => $message]], $status);
            return;
        }
        http_response_code($status);
        $title = [403 => 'Acceso denegado', 404 => 'Página no encontrada'][$status] ?? 'Error del servidor';
        echo '<!doctype html><html lang="es"><head><meta charset="utf-8"><title>', Ui::e($title),
            '</title><link rel="stylesheet" href="assets/app.css"></head><body><main class="error"><h1>', $status, ' · ', Ui::e($title),
            '</h1><p>', Ui::e($message), '</p><p><a href="index.php">Volver al inicio</a></p></main></body></html>';
    }
}
