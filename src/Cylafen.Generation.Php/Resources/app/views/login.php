<section class="card narrow">
    <h1>Entrar</h1>
    <?php if ($error): ?><p class="flash error"><?= Ui::e($error) ?></p><?php endif; ?>
    <form method="post" action="<?= Ui::e(Ui::url('login')) ?>">
        <?= Csrf::field() ?>
        <label for="email">Correo</label>
        <input type="email" id="email" name="email" value="<?= Ui::e($email) ?>" required autofocus>
        <label for="password">Contraseña</label>
        <input type="password" id="password" name="password" required>
        <button>Entrar</button>
    </form>
</section>
