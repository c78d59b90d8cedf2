<?php $route = $entity['route']; $id = (int)$row['id']; ?>
<div class="bar">
    <h1><?= Ui::e($entity['name']) ?> #<?= $id ?></h1>
    <?php if ($entity['allow_edit'] && $auth->can('edit')): ?><a class="button" href="<?= Ui::e(Ui::url($route . '/' . $id . '/edit')) ?>">Editar</a><?php endif; ?>
    <?php if ($entity['allow_delete'] && $auth->can('delete')): ?>
        <form method="post" action="<?= Ui::e(Ui::url($route . '/' . $id . '/delete')) ?>" data-confirm="¿Eliminar este registro?">
            <?= Csrf::field() ?><button class="danger">Eliminar</button>
        </form>
    <?php endif; ?>
</div>
<dl class="card">
    <?php foreach ($entity['attributes'] as $name => $attribute): ?>
        <dt><?= Ui::e($attribute['label']) ?></dt>
        <dd><?= Ui::value($attribute, $row[$attribute['column']], $labels, $route, $id) ?></dd>
    <?php endforeach; ?>
    <dt>Creado</dt><dd><?= Ui::e($row['created_at']) ?></dd>
    <dt>Actualizado</dt><dd><?= Ui::e($row['updated_at']) ?></dd>
</dl>
<p><a href="<?= Ui::e(Ui::url($route)) ?>">« Volver a <?= Ui::e($entity['plural']) ?></a></p>
