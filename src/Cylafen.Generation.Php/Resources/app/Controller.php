<?php
declare(strict_types=1);

/** Enrutador del front controller (index.php?r=…): sesión, panel, usuarios, actividad, entidades y API JSON. */
final class Controller
{
    private const ACTIONS = ['list' => 'view', 'show' => 'view', 'export' => 'export', 'create' => 'create', 'edit' => 'edit', 'delete' => 'delete'];

    private Auth $auth;
    private array $hooks;

    public function __construct(private array $config, private PDO $pdo)
    {
        $this->auth = new Auth($pdo, $config['role_capabilities']);
        Ui::init($config, $this->auth);
        $this->hooks = require APP_ROOT . '/app/custom/hooks.php';
    }

    public function dispatch(string $route): void
    {
        $parts = explode('/', trim($route, '/'));
        if ($this->method() !== 'GET') {
            Csrf::check();
        }
        if ($parts[0] === 'login') {
            $this->login();
            return;
        }
        if ($this->auth->user() === null) {
            $parts[0] === 'api' ? Ui::json(['errors' => ['auth' => 'Inicia sesión para usar la API.']], 401) : Ui::redirect('login');
            return;
        }
        match ($parts[0]) {
            '', 'dashboard' => $this->dashboard(),
            'logout' => $this->logout(),
            'account' => $this->password(),
            'users' => $this->users($parts),
            'activity' => $this->activity(),
            'files' => $this->file($parts),
            'api' => $this->api($parts),
            default => $this->entity($parts),
        };
    }

    private function method(): string
    {
        return $_SERVER['REQUEST_METHOD'] ?? 'GET';
    }

    private function login(): void
    {
        $error = null;
        if ($this->method() === 'POST') {
            $error = $this->auth->attempt((string)($_POST['email'] ?? ''), (string)($_POST['password'] ?? ''));
            if ($error === null) {
                Ui::redirect('dashboard');
                return;
            }
        }
        Ui::render('login', ['title' => 'Entrar', 'error' => $error, 'email' => $_POST['email'] ?? ''], $error === null ? 200 : 401);
    }

    private function logout(): void
    {
        if ($this->method() === 'POST') {
            Activity::log($this->pdo, $this->auth->id(), 'logout');
            $this->auth->logout();
        }
        Ui::redirect('login');
    }

    private function dashboard(): void
    {
        $counts = [];
        foreach ($this->config['entities'] as $route => $entity) {
            $counts[$route] = (new Repository($this->pdo, $entity))->count();
        }
        Ui::render('dashboard', ['title' => 'Inicio', 'counts' => $counts, 'activity' => Activity::recent($this->pdo, 10)]);
    }

    private function activity(): void
    {
        $this->auth->authorize('activity');
        Ui::render('activity', ['title' => 'Actividad', 'activity' => Activity::recent($this->pdo, 200)]);
    }

    private function password(): void
    {
        $errors = [];
        if ($this->method() === 'POST') {
            $statement = $this->pdo->prepare('SELECT password_hash FROM users WHERE id = ?');
            $statement->execute([$this->auth->id()]);
            $new = (string)($_POST['new'] ?? '');
            if (!password_verify((string)($_POST['current'] ?? ''), (string)$statement->fetchColumn())) {
                $errors['current'] = 'La contraseña actual no es correcta.';
            }
            if (mb_strlen($new) < 8) {
                $errors['new'] = 'La nueva contraseña necesita al menos 8 caracteres.';
            } elseif ($new !== ($_POST['confirm'] ?? '')) {
                $errors['confirm'] = 'Las contraseñas no coinciden.';
            }
            if ($errors === []) {
                $this->pdo->prepare('UPDATE users SET password_hash = ?, updated_at = ? WHERE id = ?')->execute([Auth::hash($new), Database::now(), $this->auth->id()]);
                Activity::log($this->pdo, $this->auth->id(), 'password');
                Ui::flash('Contraseña actualizada.');
                Ui::redirect('dashboard');
                return;
            }
        }
        Ui::render('account/password', ['title' => 'Cambiar contraseña', 'errors' => $errors], $errors ? 422 : 200);
    }

    private function users(array $parts): void
    {
        $this->auth->authorize('users');
        $id = isset($parts[1]) && ctype_digit($parts[1]) ? (int)$parts[1] : null;
        $action = $id === null ? ($parts[1] ?? 'list') : ($parts[2] ?? 'edit');
        if ($action === 'list') {
            Ui::render('users/list', ['title' => 'Usuarios', 'users' => $this->pdo->query('SELECT id, name, email, role, locked_until FROM users ORDER BY name')->fetchAll()]);
            return;
        }
        $statement = $this->pdo->prepare('SELECT id, name, email, role FROM users WHERE id = ?');
        $statement->execute([$id ?? 0]);
        $user = $statement->fetch() ?: null;
        if (($id !== null && $user === null) || !in_array($action, ['create', 'edit', 'delete'], true) || ($action === 'create') !== ($id === null)) {
            throw new NotFoundException();
        }
        if ($action === 'delete') {
            if ($this->method() === 'POST' && $id !== $this->auth->id()) {
                $this->pdo->prepare('DELETE FROM users WHERE id = ?')->execute([$id]);
                Activity::log($this->pdo, $this->auth->id(), 'delete', 'users', $id, $user['email']);
                Ui::flash('Usuario eliminado.');
            }
            Ui::redirect('users');
            return;
        }
        $values = $user ?? ['name' => '', 'email' => '', 'role' => 'Operador'];
        $errors = [];
        if ($this->method() === 'POST') {
            $values = ['name' => trim((string)($_POST['name'] ?? '')), 'email' => mb_strtolower(trim((string)($_POST['email'] ?? ''))), 'role' => (string)($_POST['role'] ?? '')];
            $password = (string)($_POST['password'] ?? '');
            $taken = $this->pdo->prepare('SELECT 1 FROM users WHERE email = ? AND id <> ?');
            $taken->execute([$values['email'], $id ?? 0]);
            $errors = array_filter([
                'name' => $values['name'] === '' ? 'Este campo es obligatorio.' : null,
                'email' => !filter_var($values['email'], FILTER_VALIDATE_EMAIL) ? 'El correo no es válido.' : ($taken->fetchColumn() ? 'Ya existe un usuario con este correo.' : null),
                'role' => !in_array($values['role'], Auth::ROLES, true) ? 'Elige un rol.' : null,
                'password' => ($id === null || $password !== '') && mb_strlen($password) < 8 ? 'La contraseña necesita al menos 8 caracteres.' : null,
            ]);
            if ($errors === []) {
                if ($id === null) {
                    $this->pdo->prepare('INSERT INTO users (name, email, role, password_hash, created_at, updated_at) VALUES (?, ?, ?, ?, ?, ?)')
                        ->execute([$values['name'], $values['email'], $values['role'], Auth::hash($password), Database::now(), Database::now()]);
                    $id = (int)$this->pdo->lastInsertId();
                } else {
                    $this->pdo->prepare('UPDATE users SET name = ?, email = ?, role = ?, updated_at = ? WHERE id = ?')
                        ->execute([$values['name'], $values['email'], $values['role'], Database::now(), $id]);
                    if ($password !== '') {
                        $this->pdo->prepare('UPDATE users SET password_hash = ?, failed_attempts = 0, locked_until = NULL WHERE id = ?')->execute([Auth::hash($password), $id]);
                    }
                }
                Activity::log($this->pdo, $this->auth->id(), $action === 'create' ? 'create' : 'update', 'users', $id, $values['email']);
                Ui::flash('Usuario guardado.');
                Ui::redirect('users');
                return;
            }
        }
        Ui::render('users/form', ['title' => $id === null ? 'Nuevo usuario' : 'Editar usuario', 'values' => $values, 'errors' => $errors, 'id' => $id], $errors ? 422 : 200);
    }

    private function entityFor(string $route): array
    {
        return $this->config['entities'][$route] ?? throw new NotFoundException();
    }

    /** Permiso del rol y opciones allow_* de la pantalla, comprobados en el servidor. */
    private function authorizeAction(array $entity, string $action): void
    {
        $this->auth->authorize(self::ACTIONS[$action]);
        if (in_array($action, ['create', 'edit', 'delete'], true) && !$entity['allow_' . $action]) {
            throw new RuntimeException('Esta pantalla no permite esa acción.', 403);
        }
    }

    private function entity(array $parts): void
    {
        $entity = $this->entityFor($parts[0]);
        $repository = new Repository($this->pdo, $entity);
        $id = isset($parts[1]) && ctype_digit($parts[1]) ? (int)$parts[1] : null;
        $action = $id === null ? ($parts[1] ?? 'list') : ($parts[2] ?? 'show');
        if (!isset(self::ACTIONS[$action]) || (in_array($action, ['show', 'edit', 'delete'], true) !== ($id !== null))) {
            throw new NotFoundException();
        }
        $this->authorizeAction($entity, $action);
        $route = $entity['route'];
        switch ($action) {
            case 'list':
                $result = $repository->search($_GET);
                Ui::render('entity/list', ['title' => $entity['plural'], 'entity' => $entity, 'result' => $result,
                    'labels' => $repository->labels($result['rows']), 'filterOptions' => $this->filterOptions($entity, $repository)]);
                return;
            case 'export':
                $this->export($entity, $repository);
                return;
            case 'show':
                $row = $repository->find($id);
                Ui::render('entity/show', ['title' => $entity['name'] . ' #' . $id, 'entity' => $entity, 'row' => $row, 'labels' => $repository->labels([$row])]);
                return;
            case 'delete':
                if ($this->method() === 'POST') {
                    $message = $this->delete($entity, $repository, $id);
                    Ui::flash($message ?? 'Registro eliminado.', $message === null ? 'ok' : 'error');
                }
                Ui::redirect($route);
                return;
        }
        $row = $id === null ? null : $repository->find($id);
        $values = [];
        foreach ($entity['attributes'] as $name => $attribute) {
            $values[$name] = $row === null ? $attribute['default'] : $row[$attribute['column']];
        }
        $errors = [];
        if ($this->method() === 'POST') {
            $values = $_POST + $values;
            [$saved, $errors] = $this->save($entity, $repository, $_POST, $id);
            if ($errors === []) {
                Ui::flash('Registro guardado.');
                Ui::redirect($route . '/' . $saved);
                return;
            }
        }
        $options = [];
        foreach ($entity['form_attributes'] as $name) {
            if ($entity['attributes'][$name]['reference'] !== null) {
                $options[$name] = $repository->options($entity['attributes'][$name]['reference']);
            }
        }
        Ui::render('entity/form', ['title' => ($id === null ? 'Nuevo: ' : 'Editar: ') . $entity['name'], 'entity' => $entity,
            'values' => $values, 'errors' => $errors, 'options' => $options, 'id' => $id], $errors ? 422 : 200);
    }

    private function filterOptions(array $entity, Repository $repository): array
    {
        $options = [];
        foreach ($entity['filters'] as $name) {
            $attribute = $entity['attributes'][$name];
            $options[$name] = match ($attribute['type']) {
                'boolean' => ['1' => 'Sí', '0' => 'No'],
                'enum' => array_combine($attribute['options'], $attribute['options']),
                default => $repository->options($attribute['reference']),
            };
        }
        return $options;
    }

    /** Guarda un alta o una edición (formulario o API) llamando a los ganchos de app/custom/hooks.php. */
    private function save(array $entity, Repository $repository, array $input, ?int $id): array
    {
        $existing = $id === null ? [] : $repository->find($id);
        $fileErrors = [];
        foreach ($entity['form_attributes'] as $name) {
            $attribute = $entity['attributes'][$name];
            if ($attribute['type'] !== 'file') {
                continue;
            }
            $input[$name] = $existing[$attribute['column']] ?? null;
            $file = $_FILES[$name] ?? null;
            if (is_array($file) && $file['error'] !== UPLOAD_ERR_NO_FILE) {
                try {
                    $input[$name] = Storage::store($file, $entity['route']);
                } catch (InvalidArgumentException $error) {
                    $fileErrors[$name] = $error->getMessage();
                }
            }
        }
        [$data, $errors] = Validator::validate($entity, $input, $repository, $id);
        $errors += $fileErrors;
        if ($errors !== []) {
            return [null, $errors];
        }
        $data = ($this->hooks['before_save'])($entity['route'], $data, $id);
        if ($id === null) {
            $id = $repository->insert($data);
        } else {
            $repository->update($id, $data);
        }
        ($this->hooks['after_save'])($entity['route'], $id, $data);
        $display = $entity['display_attribute'] !== '' ? ($data[$entity['attributes'][$entity['display_attribute']]['column']] ?? '') : '';
        Activity::log($this->pdo, $this->auth->id(), $existing === [] ? 'create' : 'update', $entity['route'], $id, (string)$display);
        return [$id, []];
    }

    /** Devuelve null si se eliminó, o el motivo si otros registros lo impiden. */
    private function delete(array $entity, Repository $repository, int $id): ?string
    {
        $repository->find($id);
        try {
            $repository->delete($id);
        } catch (PDOException $error) {
            if (($error->errorInfo[0] ?? '') === '23000') {
                return 'No se puede eliminar: otros registros dependen de este.';
            }
            throw $error;
        }
        Activity::log($this->pdo, $this->auth->id(), 'delete', $entity['route'], $id);
        return null;
    }

    private function export(array $entity, Repository $repository): void
    {
        $result = $repository->search($_GET, false);
        $labels = $repository->labels($result['rows']);
        header('Content-Type: text/csv; charset=utf-8');
        header('Content-Disposition: attachment; filename="' . $entity['route'] . '.csv"');
        $out = fopen('php://output', 'w');
        fputcsv($out, ['id', ...array_column($entity['attributes'], 'label')]);
        foreach ($result['rows'] as $row) {
            $line = [$row['id']];
            foreach ($entity['attributes'] as $name => $attribute) {
                $value = $row[$attribute['column']];
                $line[] = $attribute['reference'] !== null && $value !== null ? ($labels[$name][(int)$value] ?? $value) : $value;
            }
            fputcsv($out, $line);
        }
        fclose($out);
    }

    private function file(array $parts): void
    {
        $entity = $this->entityFor($parts[1] ?? '');
        $this->authorizeAction($entity, 'show');
        $attribute = $entity['attributes'][$parts[3] ?? ''] ?? null;
        if ($attribute === null || $attribute['type'] !== 'file' || !ctype_digit($parts[2] ?? '')) {
            throw new NotFoundException();
        }
        $name = (new Repository($this->pdo, $entity))->find((int)$parts[2])[$attribute['column']];
        Storage::send((string)$name);
    }

    /** api/{ruta}[/{id}]: respuestas { data, meta } o { errors }. */
    private function api(array $parts): void
    {
        $entity = $this->entityFor($parts[1] ?? '');
        $repository = new Repository($this->pdo, $entity);
        $id = isset($parts[2]) ? (ctype_digit($parts[2]) ? (int)$parts[2] : throw new NotFoundException()) : null;
        $method = $this->method();
        $input = str_contains($_SERVER['CONTENT_TYPE'] ?? '', 'json') ? (json_decode((string)file_get_contents('php://input'), true) ?: []) : $_POST;
        $meta = ['route' => $entity['route']];
        if ($method === 'GET' && $id === null) {
            $this->authorizeAction($entity, 'list');
            $result = $repository->search($_GET);
            Ui::json(['data' => array_map([$repository, 'present'], $result['rows']),
                'meta' => $meta + ['total' => $result['total'], 'page' => $result['page'], 'pages' => $result['pages'], 'page_size' => $entity['page_size']]]);
        } elseif ($method === 'GET') {
            $this->authorizeAction($entity, 'show');
            $row = $repository->find($id);
            Ui::json(['data' => $repository->present($row), 'meta' => $meta + ['labels' => $repository->labels([$row])]]);
        } elseif ($method === 'POST' && $id === null || in_array($method, ['PUT', 'PATCH'], true) && $id !== null) {
            $this->authorizeAction($entity, $id === null ? 'create' : 'edit');
            if ($id !== null) {
                $input += $repository->present($repository->find($id));
            }
            [$saved, $errors] = $this->save($entity, $repository, $input, $id);
            $errors === []
                ? Ui::json(['data' => $repository->present($repository->find($saved)), 'meta' => $meta], $id === null ? 201 : 200)
                : Ui::json(['errors' => $errors], 422);
        } elseif ($method === 'DELETE' && $id !== null) {
            $this->authorizeAction($entity, 'delete');
            $message = $this->delete($entity, $repository, $id);
            $message === null
                ? Ui::json(['data' => ['id' => $id], 'meta' => $meta + ['deleted' => true]])
                : Ui::json(['errors' => ['general' => $message]], 409);
        } else {
            Ui::json(['errors' => ['general' => 'Método no permitido.']], 405);
        }
    }
}
