<?php
declare(strict_types=1);

/** Valida la entrada de un formulario o de la API según los metadatos de la entidad. */
final class Validator
{
    private const DATE_FORMATS = [
        'date' => ['Y-m-d'],
        'dateTime' => ['Y-m-d\TH:i', 'Y-m-d H:i:s', 'Y-m-d H:i', 'Y-m-d\TH:i:s'],
        'time' => ['H:i', 'H:i:s'],
    ];

    /** @return array{0: array<string, mixed>, 1: array<string, string>} columnas limpias y errores por campo */
    public static function validate(array $entity, array $input, Repository $repository, ?int $id): array
    {
        $data = [];
        $errors = [];
        foreach ($entity['form_attributes'] as $name) {
            $attribute = $entity['attributes'][$name];
            $raw = $input[$name] ?? null;
            if (is_string($raw)) {
                $raw = trim($raw);
            }
            if ($raw === null || $raw === '') {
                if ($attribute['type'] === 'boolean') {
                    $data[$attribute['column']] = 0;
                } elseif ($attribute['required']) {
                    $errors[$name] = 'Este campo es obligatorio.';
                } else {
                    $data[$attribute['column']] = null;
                }
                continue;
            }
            $error = null;
            $value = self::convert($attribute, $raw, $repository, $error);
            if ($error === null && $attribute['unique'] && $repository->isTaken($attribute['column'], $value, $id)) {
                $error = 'Ya existe un registro con este valor.';
            }
            if ($error !== null) {
                $errors[$name] = $error;
            } else {
                $data[$attribute['column']] = $value;
            }
        }
        return [$data, $errors];
    }

    private static function convert(array $attribute, mixed $raw, Repository $repository, ?string &$error): mixed
    {
        $type = $attribute['type'];
        if ($type === 'json') {
            $text = is_string($raw) ? $raw : json_encode($raw, JSON_UNESCAPED_UNICODE);
            json_decode($text);
            $error = json_last_error() === JSON_ERROR_NONE ? null : 'El JSON no es válido.';
            return $text;
        }
        if (is_array($raw)) {
            $error = 'El valor no es válido.';
            return null;
        }
        $text = (string)$raw;
        switch ($type) {
            case 'integer':
            case 'reference':
                if (filter_var($text, FILTER_VALIDATE_INT) === false) {
                    $error = 'Debe ser un número entero.';
                    return null;
                }
                if ($type === 'reference' && !$repository->exists($attribute['reference']['table'], (int)$text)) {
                    $error = 'El registro seleccionado no existe.';
                }
                return (int)$text;
            case 'decimal':
            case 'currency':
                $error = is_numeric($text) ? null : 'Debe ser un número.';
                return $text;
            case 'boolean':
                return in_array(strtolower($text), ['1', 'on', 'true', 'si', 'sí'], true) ? 1 : 0;
            case 'date':
            case 'dateTime':
            case 'time':
                foreach (self::DATE_FORMATS[$type] as $format) {
                    $parsed = DateTime::createFromFormat('!' . $format, $text);
                    if ($parsed && $parsed->format($format) === $text) {
                        return $parsed->format(['date' => 'Y-m-d', 'dateTime' => 'Y-m-d H:i:s', 'time' => 'H:i:s'][$type]);
                    }
                }
                $error = 'La fecha u hora no es válida.';
                return null;
            case 'email':
                $error = filter_var($text, FILTER_VALIDATE_EMAIL) ? null : 'El correo no es válido.';
                break;
            case 'url':
                $error = filter_var($text, FILTER_VALIDATE_URL) ? null : 'La dirección web no es válida.';
                break;
            case 'phone':
                $error = preg_match('/^[0-9+()\s.-]{3,}$/', $text) ? null : 'El teléfono no es válido.';
                break;
            case 'enum':
                $error = in_array($text, $attribute['options'], true) ? null : 'Elige una de las opciones.';
                break;
        }
        if ($error === null && $attribute['length'] !== null && mb_strlen($text) > $attribute['length']) {
            $error = 'Máximo ' . $attribute['length'] . ' caracteres.';
        }
        return $text;
    }
}
