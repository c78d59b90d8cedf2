<?php
declare(strict_types=1);

// Código propio: Cylafen nunca sobrescribe este archivo.
// before_save recibe la ruta de la entidad, las columnas validadas y el id (null en un alta) y devuelve las columnas a guardar.
// after_save recibe la ruta, el id guardado y las columnas.
return [
    'before_save' => static fn (string $route, array $data, ?int $id): array => $data,
    'after_save' => static function (string $route, int $id, array $data): void {
    },
];
