<section class="card narrow">
    <h1>Cambiar contraseña</h1>
    <form method="post" action="<?= Ui::e(Ui::url('account/password')) ?>">
        <?= Csrf::field() ?>
        <?php foreach (['current' => 'Contraseña actual', 'new' => 'Nueva contraseña', 'confirm' => 'Repite la nueva contraseña'] as $field => $label): ?>
            <label for="<?= $field ?>"><?= $label ?></label>
            <input type="password" id="<?= $field ?>" name="<?= $field ?>" required>
            <?php if (isset($errors[$field])): ?><p class="field-error"><?= Ui::e($errors[$field]) ?></p><?php endif; ?>
        <?php endforeach; ?>
        <button>Guardar</button>
    </form>
</section>
