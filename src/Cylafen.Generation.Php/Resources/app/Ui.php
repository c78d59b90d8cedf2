<?php
declare(strict_types=1);

/** Utilidades de presentación: escape, URLs, diseño común, controles de formulario y formato de valores. */
final class Ui
{
    private static array $config = [];
    private static ?Auth $auth = null;

    public static function init(array $config, Auth $auth): void
    {
        self::$config = $config;
        self::$auth = $auth;
    }

    public static function e(mixed $value): string
    {
        return htmlspecialchars((string)$value, ENT_QUOTES | ENT_SUBSTITUTE, 'UTF-8');
    }

    public static function url(string $route, array $params = []): string
    {
        return 'index.php?r=' . $route . ($params === [] ? '' : '&' . http_build_query($params));
    }

    public static function redirect(string $route, array $params = []): void
    {
        header('Location: ' . self::url($route, $params), true, 303);
    }

    public static function json(array $payload, int $status = 200): void
    {
        http_response_code($status);
        header('Content-Type: application/json; charset=utf-8');
        echo json_encode($payload, JSON_UNESCAPED_UNICODE | JSON_UNESCAPED_SLASHES);
    }

    public static function flash(string $message, string $type = 'ok'): void
    {
        $_SESSION['_flash'][] = [$type, $message];
    }

    /** Pinta una vista dentro del diseño común (cabecera, navegación y mensajes). */
    public static function render(string $view, array $vars, int $status = 200): void
    {
        http_response_code($status);
        $vars += ['title' => self::$config['app_name']];
        extract($vars);
        $auth = self::$auth;
        $config = self::$config;
        ob_start();
        require APP_ROOT . '/app/views/' . $view . '.php';
        $content = ob_get_clean();
        $flashes = $_SESSION['_flash'] ?? [];
        unset($_SESSION['_flash']);
        $user = $auth?->user();
        ?>
<!doctype html>
<html lang="es">
<head>
    <meta charset="utf-8">
    <meta name="viewport" content="width=device-width, initial-scale=1">
    <meta name="csrf-token" content="<?= Csrf::token() ?>">
    <title><?= self::e($title) ?> · <?= self::e($config['app_name']) ?></title>
    <link rel="stylesheet" href="assets/app.css">
    <script src="assets/app.js" defer></script>
</head>
<body>
<header class="top">
    <a class="brand" href="index.php"><?= self::e($config['app_name']) ?></a>
    <?php if ($user): ?>
        <nav>
            <?php foreach ($config['entities'] as $entity): ?>
                <a href="<?= self::e(self::url($entity['route'])) ?>"><?= self::e($entity['plural']) ?></a>
            <?php endforeach; ?>
            <?php if ($auth->can('users')): ?><a href="<?= self::e(self::url('users')) ?>">Usuarios</a><?php endif; ?>
            <?php if ($auth->can('activity')): ?><a href="<?= self::e(self::url('activity')) ?>">Actividad</a><?php endif; ?>
        </nav>
        <div class="session">
            <a href="<?= self::e(self::url('account/password')) ?>"><?= self::e($user['name']) ?> (<?= self::e($user['role']) ?>)</a>
            <form method="post" action="<?= self::e(self::url('logout')) ?>"><?= Csrf::field() ?><button class="link">Salir</button></form>
        </div>
    <?php endif; ?>
</header>
<main>
    <?php foreach ($flashes as [$type, $message]): ?>
        <p class="flash <?= self::e($type) ?>"><?= self::e($message) ?></p>
    <?php endforeach; ?>
    <?= $content ?>
</main>
</body>
</html>
<?php
    }

    /** Control de formulario según el tipo del atributo. */
    public static function input(array $attribute, mixed $value, array $options = []): string
    {
        $name = self::e($attribute['name']);
        $common = 'id="f-' . $name . '" name="' . $name . '"' . ($attribute['required'] && $attribute['type'] !== 'boolean' ? ' required' : '');
        $value = (string)($value ?? '');
        switch ($attribute['type']) {
            case 'longText':
            case 'json':
                return '<textarea ' . $common . ' rows="4">' . self::e($value) . '</textarea>';
            case 'boolean':
                return '<input type="hidden" name="' . $name . '" value="0"><input type="checkbox" ' . $common . ' value="1"' . ($value === '1' ? ' checked' : '') . '>';
            case 'enum':
            case 'reference':
                $choices = $attribute['type'] === 'enum' ? array_combine($attribute['options'], $attribute['options']) : $options;
                $html = '<select ' . $common . '><option value="">—</option>';
                foreach ($choices as $key => $label) {
                    $html .= '<option value="' . self::e($key) . '"' . ((string)$key === $value ? ' selected' : '') . '>' . self::e($label) . '</option>';
                }
                return $html . '</select>';
            case 'file':
                return ($value !== '' ? '<small>Actual: ' . self::e(basename($value)) . '</small> ' : '') . '<input type="file" id="f-' . $name . '" name="' . $name . '">';
        }
        [$type, $extra] = match ($attribute['type']) {
            'integer' => ['number', ' step="1"'],
            'decimal', 'currency' => ['number', ' step="any"'],
            'email' => ['email', ''],
            'phone' => ['tel', ''],
            'url' => ['url', ''],
            'date' => ['date', ''],
            'dateTime' => ['datetime-local', ''],
            'time' => ['time', ' step="1"'],
            default => ['text', ''],
        };
        if ($attribute['type'] === 'dateTime') {
            $value = str_replace(' ', 'T', substr($value, 0, 16));
        }
        $extra .= $attribute['length'] !== null ? ' maxlength="' . (int)$attribute['length'] . '"' : '';
        return '<input type="' . $type . '" ' . $common . ' value="' . self::e($value) . '"' . $extra . '>';
    }

    /** Valor listo para mostrar (HTML escapado); las referencias se enlazan con su ficha. */
    public static function value(array $attribute, mixed $value, array $labels, string $route, int $id): string
    {
        if ($value === null || $value === '') {
            return '<span class="muted">—</span>';
        }
        return match ($attribute['type']) {
            'boolean' => $value ? 'Sí' : 'No',
            'reference' => '<a href="' . self::e(self::url($attribute['reference']['route'] . '/' . $value)) . '">'
                . self::e($labels[$attribute['name']][(int)$value] ?? '#' . $value) . '</a>',
            'file' => '<a href="' . self::e(self::url('files/' . $route . '/' . $id . '/' . $attribute['name'])) . '">Descargar</a>',
            'currency' => self::e(number_format((float)$value, 2, ',', '.')),
            default => self::e($value),
        };
    }
}
