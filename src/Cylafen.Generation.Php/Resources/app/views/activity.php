<?php if ($title === 'Actividad'): ?><h1>Actividad</h1><?php endif; ?>
<table>
    <thead><tr><th>Fecha</th><th>Usuario</th><th>Acción</th><th>Registro</th><th>Detalle</th></tr></thead>
    <tbody>
    <?php foreach ($activity as $item): ?>
        <tr>
            <td><?= Ui::e($item['created_at']) ?></td>
            <td><?= Ui::e($item['user_name'] ?? '—') ?></td>
            <td><?= Ui::e($item['action']) ?></td>
            <td><?= Ui::e(trim(($item['entity'] ?? '') . ' #' . ($item['record_id'] ?? ''), ' #')) ?></td>
            <td><?= Ui::e($item['summary']) ?></td>
        </tr>
    <?php endforeach; ?>
    <?php if ($activity === []): ?><tr><td colspan="5" class="muted">Sin actividad todavía.</td></tr><?php endif; ?>
    </tbody>
</table>
