<div class="bar">
    <h1>Usuarios</h1>
    <a class="button" href="<?= Ui::e(Ui::url('users/create')) ?>">Nuevo usuario</a>
</div>
<table>
    <thead><tr><th>Nombre</th><th>Correo</th><th>Rol</th><th>Estado</th><th></th></tr></thead>
    <tbody>
    <?php foreach ($users as $item): ?>
        <tr>
            <td><?= Ui::e($item['name']) ?></td>
            <td><?= Ui::e($item['email']) ?></td>
            <td><?= Ui::e($item['role']) ?></td>
            <td><?= $item['locked_until'] !== null && $item['locked_until'] > Database::now() ? 'Bloqueado' : 'Activo' ?></td>
            <td class="actions">
                <a href="<?= Ui::e(Ui::url('users/' . $item['id'] . '/edit')) ?>">Editar</a>
                <?php if ((int)$item['id'] !== $auth->id()): ?>
                    <form method="post" action="<?= Ui::e(Ui::url('users/' . $item['id'] . '/delete')) ?>" data-confirm="¿Eliminar este usuario?">
                        <?= Csrf::field() ?><button class="link danger">Eliminar</button>
                    </form>
                <?php endif; ?>
            </td>
        </tr>
    <?php endforeach; ?>
    </tbody>
</table>
