<section class="card">
    <h1><?= Ui::e($title) ?></h1>
    <form method="post" action="<?= Ui::e(Ui::url($id === null ? 'users/create' : 'users/' . $id . '/edit')) ?>">
        <?= Csrf::field() ?>
        <label for="name">Nombre</label>
        <input id="name" name="name" value="<?= Ui::e($values['name']) ?>" required>
        <?php if (isset($errors['name'])): ?><p class="field-error"><?= Ui::e($errors['name']) ?></p><?php endif; ?>
        <label for="email">Correo</label>
        <input type="email" id="email" name="email" value="<?= Ui::e($values['email']) ?>" required>
        <?php if (isset($errors['email'])): ?><p class="field-error"><?= Ui::e($errors['email']) ?></p><?php endif; ?>
        <label for="role">Rol</label>
        <select id="role" name="role">
            <?php foreach (Auth::ROLES as $role): ?>
                <option<?= $role === $values['role'] ? ' selected' : '' ?>><?= Ui::e($role) ?></option>
            <?php endforeach; ?>
        </select>
        <?php if (isset($errors['role'])): ?><p class="field-error"><?= Ui::e($errors['role']) ?></p><?php endif; ?>
        <label for="password">Contraseña<?= $id === null ? '' : ' (vacía para no cambiarla)' ?></label>
        <input type="password" id="password" name="password"<?= $id === null ? ' required' : '' ?>>
        <?php if (isset($errors['password'])): ?><p class="field-error"><?= Ui::e($errors['password']) ?></p><?php endif; ?>
        <button>Guardar</button> <a href="<?= Ui::e(Ui::url('users')) ?>">Cancelar</a>
    </form>
</section>
