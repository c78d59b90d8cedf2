<?php
declare(strict_types=1);

/** Conexión PDO a SQLite o MySQL/MariaDB. La contraseña llega por CYLAFEN_DB_PASSWORD, nunca desde config.php. */
final class Database
{
    private static string $engine = 'sqlite';

    public static function connect(array $db): PDO
    {
        self::$engine = $db['engine'];
        $options = [PDO::ATTR_ERRMODE => PDO::ERRMODE_EXCEPTION, PDO::ATTR_DEFAULT_FETCH_MODE => PDO::FETCH_ASSOC];
        if ($db['engine'] === 'sqlite') {
            if (!is_dir(dirname($db['sqlite_path']))) {
                mkdir(dirname($db['sqlite_path']), 0775, true);
            }
            $pdo = new PDO('sqlite:' . $db['sqlite_path'], null, null, $options);
            $pdo->exec('PRAGMA foreign_keys = ON');
            return $pdo;
        }
        $dsn = sprintf('mysql:host=%s;port=%d;dbname=%s;charset=utf8mb4', $db['host'], $db['port'], $db['database']);
        return new PDO($dsn, $db['user'], (string)getenv('CYLAFEN_DB_PASSWORD'), $options);
    }

    /** Cita un identificador según el motor. */
    public static function quote(string $identifier): string
    {
        return self::$engine === 'sqlite' ? '"' . $identifier . '"' : '`' . $identifier . '`';
    }

    public static function now(): string
    {
        return date('Y-m-d H:i:s');
    }
}
