<?php
$route = $entity['route'];
$query = array_intersect_key($_GET, array_flip(['q', 'filter', 'value', 'sort', 'dir']));
?>
<div class="bar">
    <h1><?= Ui::e($entity['plural']) ?></h1>
    <?php if ($auth->can('export')): ?><a class="button secondary" href="<?= Ui::e(Ui::url($route . '/export', $query)) ?>">Exportar CSV</a><?php endif; ?>
    <?php if ($entity['allow_create'] && $auth->can('create')): ?><a class="button" href="<?= Ui::e(Ui::url($route . '/create')) ?>">Nuevo</a><?php endif; ?>
</div>
<?php if ($entity['description'] !== ''): ?><p class="muted"><?= Ui::e($entity['description']) ?></p><?php endif; ?>
<form class="search" method="get" action="index.php">
    <input type="hidden" name="r" value="<?= Ui::e($route) ?>">
    <input type="search" name="q" value="<?= Ui::e($query['q'] ?? '') ?>" placeholder="Buscar…">
    <?php if ($filterOptions !== []): ?>
        <select name="filter">
            <?php foreach ($filterOptions as $name => $choices): ?>
                <option value="<?= Ui::e($name) ?>"<?= ($query['filter'] ?? '') === $name ? ' selected' : '' ?>><?= Ui::e($entity['attributes'][$name]['label']) ?></option>
            <?php endforeach; ?>
        </select>
        <select name="value">
            <option value="">Todos</option>
            <?php foreach ($filterOptions as $name => $choices): ?>
                <optgroup label="<?= Ui::e($entity['attributes'][$name]['label']) ?>">
                    <?php foreach ($choices as $key => $label): ?>
                        <option value="<?= Ui::e($key) ?>"<?= ($query['filter'] ?? '') === $name && (string)($query['value'] ?? '') === (string)$key ? ' selected' : '' ?>><?= Ui::e($label) ?></option>
                    <?php endforeach; ?>
                </optgroup>
            <?php endforeach; ?>
        </select>
    <?php endif; ?>
    <button>Buscar</button>
</form>
<table>
    <thead>
    <tr>
        <?php foreach ($entity['list_columns'] as $name): ?>
            <?php $dir = ($query['sort'] ?? '') === $name && ($query['dir'] ?? '') === 'asc' ? 'desc' : 'asc'; ?>
            <th><a href="<?= Ui::e(Ui::url($route, ['sort' => $name, 'dir' => $dir] + $query)) ?>"><?= Ui::e($entity['attributes'][$name]['label']) ?></a></th>
        <?php endforeach; ?>
        <th></th>
    </tr>
    </thead>
    <tbody>
    <?php foreach ($result['rows'] as $row): ?>
        <tr>
            <?php foreach ($entity['list_columns'] as $name): ?>
                <td><?= Ui::value($entity['attributes'][$name], $row[$entity['attributes'][$name]['column']], $labels, $route, (int)$row['id']) ?></td>
            <?php endforeach; ?>
            <td class="actions"><a href="<?= Ui::e(Ui::url($route . '/' . $row['id'])) ?>">Ver</a></td>
        </tr>
    <?php endforeach; ?>
    <?php if ($result['rows'] === []): ?><tr><td colspan="<?= count($entity['list_columns']) + 1 ?>" class="muted">No hay registros.</td></tr><?php endif; ?>
    </tbody>
</table>
<p class="pager">
    <?= (int)$result['total'] ?> registro(s) · página <?= (int)$result['page'] ?> de <?= (int)$result['pages'] ?>
    <?php if ($result['page'] > 1): ?><a href="<?= Ui::e(Ui::url($route, ['page' => $result['page'] - 1] + $query)) ?>">« Anterior</a><?php endif; ?>
    <?php if ($result['page'] < $result['pages']): ?><a href="<?= Ui::e(Ui::url($route, ['page' => $result['page'] + 1] + $query)) ?>">Siguiente »</a><?php endif; ?>
</p>
