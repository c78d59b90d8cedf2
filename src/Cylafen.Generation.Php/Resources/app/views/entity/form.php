<?php
$route = $entity['route'];
$multipart = in_array('file', array_column($entity['attributes'], 'type'), true);
?>
<section class="card">
    <h1><?= Ui::e($title) ?></h1>
    <?php if ($errors !== []): ?><p class="flash error">Revisa los campos marcados.</p><?php endif; ?>
    <form method="post" action="<?= Ui::e(Ui::url($id === null ? $route . '/create' : $route . '/' . $id . '/edit')) ?>"<?= $multipart ? ' enctype="multipart/form-data"' : '' ?>>
        <?= Csrf::field() ?>
        <?php foreach ($entity['form_attributes'] as $name): $attribute = $entity['attributes'][$name]; ?>
            <div class="field<?= isset($errors[$name]) ? ' invalid' : '' ?>">
                <label for="f-<?= Ui::e($name) ?>"><?= Ui::e($attribute['label']) ?><?= $attribute['required'] ? ' *' : '' ?></label>
                <?= Ui::input($attribute, $values[$name] ?? null, $options[$name] ?? []) ?>
                <?php if ($attribute['help']): ?><small><?= Ui::e($attribute['help']) ?></small><?php endif; ?>
                <?php if (isset($errors[$name])): ?><p class="field-error" data-field="<?= Ui::e($name) ?>"><?= Ui::e($errors[$name]) ?></p><?php endif; ?>
            </div>
        <?php endforeach; ?>
        <button>Guardar</button>
        <a href="<?= Ui::e(Ui::url($id === null ? $route : $route . '/' . $id)) ?>">Cancelar</a>
    </form>
</section>
