<?php
declare(strict_types=1);

// Aplica una sola vez cada migración de migrations/ y crea el primer Administrador.
// Uso: CYLAFEN_ADMIN_PASSWORD=... php bin/migrate.php (sin la variable, la contraseña es admin123).
$config = require dirname(__DIR__) . '/app/bootstrap.php';
$pdo = Database::connect($config['db']);

$pdo->exec('CREATE TABLE IF NOT EXISTS cylafen_migrations (name VARCHAR(190) NOT NULL PRIMARY KEY, applied_at VARCHAR(32) NOT NULL)');
$applied = $pdo->query('SELECT name FROM cylafen_migrations')->fetchAll(PDO::FETCH_COLUMN);
foreach (glob(APP_ROOT . '/migrations/*.php') as $file) {
    $migration = require $file;
    if (in_array($migration['name'], $applied, true)) {
        continue;
    }
    foreach ($migration['statements'] as $statement) {
        $pdo->exec($statement);
    }
    $pdo->prepare('INSERT INTO cylafen_migrations (name, applied_at) VALUES (?, ?)')->execute([$migration['name'], date('c')]);
    echo 'Migración aplicada: ', $migration['name'], PHP_EOL;
}

if ((int)$pdo->query('SELECT COUNT(*) FROM users')->fetchColumn() === 0) {
    $pdo->prepare('INSERT INTO users (name, email, password_hash, role, created_at, updated_at) VALUES (?, ?, ?, ?, ?, ?)')
        ->execute([$config['admin']['name'], mb_strtolower($config['admin']['email']), Auth::hash(getenv('CYLAFEN_ADMIN_PASSWORD') ?: 'admin123'), 'Administrador', Database::now(), Database::now()]);
    echo 'Administrador creado: ', $config['admin']['email'], PHP_EOL;
}
echo 'Base de datos al día.', PHP_EOL;
