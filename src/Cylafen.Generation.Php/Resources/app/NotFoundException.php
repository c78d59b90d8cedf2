<?php
declare(strict_types=1);

/** Recurso inexistente: se responde con la página 404. */
final class NotFoundException extends RuntimeException
{
    public function __construct(string $message = 'La página que buscas no existe.')
    {
        parent::__construct($message, 404);
    }
}
