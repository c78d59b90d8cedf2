<?php
declare(strict_types=1);

/** Token CSRF de la sesión: campo oculto en formularios y cabecera X-CSRF-Token en la API. */
final class Csrf
{
    public static function token(): string
    {
        return $_SESSION['_csrf'] ??= bin2hex(random_bytes(32));
    }

    public static function field(): string
    {
        return '<input type="hidden" name="_csrf" value="' . self::token() . '">';
    }

    public static function check(): void
    {
        $sent = $_POST['_csrf'] ?? $_SERVER['HTTP_X_CSRF_TOKEN'] ?? '';
        if (!is_string($sent) || !hash_equals(self::token(), $sent)) {
            throw new RuntimeException('El token de seguridad no es válido. Recarga la página e inténtalo de nuevo.', 403);
        }
    }
}
