<h1>Inicio</h1>
<div class="tiles">
    <?php foreach ($config['entities'] as $route => $entity): ?>
        <a class="tile" href="<?= Ui::e(Ui::url($route)) ?>"><strong><?= (int)$counts[$route] ?></strong> <?= Ui::e($entity['plural']) ?></a>
    <?php endforeach; ?>
</div>
<?php if ($auth->can('activity')): ?>
    <h2>Actividad reciente</h2>
    <?php require __DIR__ . '/activity.php'; ?>
<?php endif; ?>
