<?php
declare(strict_types=1);

// Carga la configuración y las clases del runtime; lo usan public/index.php y bin/migrate.php.
const APP_ROOT = __DIR__ . '/..';

foreach (['NotFoundException', 'ErrorHandler', 'Database', 'Csrf', 'Auth', 'Activity', 'Storage', 'Validator', 'Repository', 'Ui', 'Controller'] as $class) {
    require_once __DIR__ . '/' . $class . '.php';
}

$config = require __DIR__ . '/config.php';
date_default_timezone_set($config['timezone']);
ErrorHandler::register((bool)$config['debug']);

return $config;
