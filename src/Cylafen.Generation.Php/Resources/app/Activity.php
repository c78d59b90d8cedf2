<?php
declare(strict_types=1);

/** Registro de actividad: quién hizo qué y sobre qué registro. */
final class Activity
{
    public static function log(PDO $pdo, ?int $userId, string $action, ?string $entity = null, ?int $recordId = null, string $summary = ''): void
    {
        $pdo->prepare('INSERT INTO activity_log (user_id, action, entity, record_id, summary, created_at, updated_at) VALUES (?, ?, ?, ?, ?, ?, ?)')
            ->execute([$userId, $action, $entity, $recordId, mb_substr($summary, 0, 500), Database::now(), Database::now()]);
    }

    public static function recent(PDO $pdo, int $limit): array
    {
        return $pdo->query('SELECT a.*, u.name AS user_name FROM activity_log a LEFT JOIN users u ON u.id = a.user_id ORDER BY a.id DESC LIMIT ' . $limit)->fetchAll();
    }
}
