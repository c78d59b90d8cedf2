<?php
declare(strict_types=1);

// Front controller: todas las páginas y la API pasan por index.php?r=…
$config = require dirname(__DIR__) . '/app/bootstrap.php';

header("Content-Security-Policy: default-src 'self'; img-src 'self' data:; frame-ancestors 'self'; form-action 'self'");
header('X-Content-Type-Options: nosniff');
header('X-Frame-Options: SAMEORIGIN');
header('Referrer-Policy: same-origin');

session_name($config['session_name']);
session_set_cookie_params(['httponly' => true, 'samesite' => 'Lax', 'secure' => !empty($_SERVER['HTTPS'])]);
session_start();

(new Controller($config, Database::connect($config['db'])))->dispatch((string)($_GET['r'] ?? 'dashboard'));
