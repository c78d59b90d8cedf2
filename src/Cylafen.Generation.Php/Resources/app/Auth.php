<?php
declare(strict_types=1);

/** Sesión del usuario, contraseñas con password_hash, bloqueo temporal y permisos por rol. */
final class Auth
{
    public const ROLES = ['Administrador', 'Operador', 'Consulta'];
    private const MAX_ATTEMPTS = 5;
    private const LOCK_MINUTES = 15;

    private ?array $user = null;

    public function __construct(private PDO $pdo, private array $capabilities)
    {
    }

    /** Devuelve null si entra, o el motivo del rechazo. */
    public function attempt(string $email, string $password): ?string
    {
        $statement = $this->pdo->prepare('SELECT * FROM users WHERE email = ?');
        $statement->execute([mb_strtolower(trim($email))]);
        $user = $statement->fetch();
        if ($user && $user['locked_until'] !== null && $user['locked_until'] > Database::now()) {
            return 'La cuenta está bloqueada temporalmente por intentos fallidos. Inténtalo más tarde.';
        }
        if (!$user || !password_verify($password, $user['password_hash'])) {
            if ($user) {
                $failed = (int)$user['failed_attempts'] + 1;
                $lock = $failed >= self::MAX_ATTEMPTS ? date('Y-m-d H:i:s', time() + self::LOCK_MINUTES * 60) : null;
                $this->pdo->prepare('UPDATE users SET failed_attempts = ?, locked_until = ? WHERE id = ?')
                    ->execute([$lock ? 0 : $failed, $lock, $user['id']]);
            }
            return 'Correo o contraseña incorrectos.';
        }
        $this->pdo->prepare('UPDATE users SET failed_attempts = 0, locked_until = NULL WHERE id = ?')->execute([$user['id']]);
        session_regenerate_id(true);
        $_SESSION['user_id'] = (int)$user['id'];
        Activity::log($this->pdo, (int)$user['id'], 'login');
        return null;
    }

    public function logout(): void
    {
        $_SESSION = [];
        session_regenerate_id(true);
    }

    public function user(): ?array
    {
        if ($this->user === null && isset($_SESSION['user_id'])) {
            $statement = $this->pdo->prepare('SELECT id, name, email, role FROM users WHERE id = ?');
            $statement->execute([$_SESSION['user_id']]);
            $this->user = $statement->fetch() ?: null;
        }
        return $this->user;
    }

    public function id(): ?int
    {
        return isset($this->user()['id']) ? (int)$this->user()['id'] : null;
    }

    public function can(string $capability): bool
    {
        $granted = $this->capabilities[$this->user()['role'] ?? ''] ?? [];
        return $granted === '*' || in_array($capability, $granted, true);
    }

    /** Comprueba el permiso en el servidor; la interfaz solo oculta lo que ya se rechaza aquí. */
    public function authorize(string $capability): void
    {
        if (!$this->can($capability)) {
            throw new RuntimeException('No tienes permiso para esta acción.', 403);
        }
    }

    public static function hash(string $password): string
    {
        return password_hash($password, PASSWORD_DEFAULT);
    }
}
