<?php
declare(strict_types=1);

/** Acceso a la tabla de una entidad con consultas preparadas e identificadores citados. */
final class Repository
{
    private string $table;

    public function __construct(private PDO $pdo, private array $entity)
    {
        $this->table = Database::quote($entity['table']);
    }

    /** Búsqueda, filtro, orden y paginación (q, filter, value, sort, dir, page); sin página devuelve todo. */
    public function search(array $query, bool $paginate = true): array
    {
        $where = [];
        $params = [];
        $q = trim((string)($query['q'] ?? ''));
        if ($q !== '' && $this->entity['search'] !== []) {
            $like = [];
            foreach ($this->entity['search'] as $name) {
                $like[] = Database::quote($this->entity['attributes'][$name]['column']) . ' LIKE ?';
                $params[] = '%' . $q . '%';
            }
            $where[] = '(' . implode(' OR ', $like) . ')';
        }
        $filter = (string)($query['filter'] ?? '');
        if (in_array($filter, $this->entity['filters'], true) && ($query['value'] ?? '') !== '') {
            $where[] = Database::quote($this->entity['attributes'][$filter]['column']) . ' = ?';
            $params[] = (string)$query['value'];
        }
        $sql = ' FROM ' . $this->table . ($where ? ' WHERE ' . implode(' AND ', $where) : '');
        $count = $this->pdo->prepare('SELECT COUNT(*)' . $sql);
        $count->execute($params);
        $total = (int)$count->fetchColumn();

        $sort = in_array($query['sort'] ?? '', $this->entity['list_columns'], true)
            ? $this->entity['attributes'][$query['sort']]['column'] : 'id';
        $dir = strtolower((string)($query['dir'] ?? '')) === 'asc' ? 'ASC' : 'DESC';
        $sql = 'SELECT *' . $sql . ' ORDER BY ' . Database::quote($sort) . ' ' . $dir;
        $size = $this->entity['page_size'];
        $pages = max(1, (int)ceil($total / $size));
        $page = min($pages, max(1, (int)($query['page'] ?? 1)));
        if ($paginate) {
            $sql .= ' LIMIT ' . $size . ' OFFSET ' . (($page - 1) * $size);
        }
        $statement = $this->pdo->prepare($sql);
        $statement->execute($params);
        return ['rows' => $statement->fetchAll(), 'total' => $total, 'page' => $page, 'pages' => $pages];
    }

    public function find(int $id): array
    {
        $statement = $this->pdo->prepare('SELECT * FROM ' . $this->table . ' WHERE id = ?');
        $statement->execute([$id]);
        return $statement->fetch() ?: throw new NotFoundException('El registro no existe.');
    }

    public function insert(array $data): int
    {
        $data += ['created_at' => Database::now(), 'updated_at' => Database::now()];
        $columns = implode(', ', array_map([Database::class, 'quote'], array_keys($data)));
        $this->pdo->prepare('INSERT INTO ' . $this->table . ' (' . $columns . ') VALUES (' . implode(', ', array_fill(0, count($data), '?')) . ')')
            ->execute(array_values($data));
        return (int)$this->pdo->lastInsertId();
    }

    public function update(int $id, array $data): void
    {
        $data['updated_at'] = Database::now();
        $set = implode(', ', array_map(fn ($column) => Database::quote($column) . ' = ?', array_keys($data)));
        $this->pdo->prepare('UPDATE ' . $this->table . ' SET ' . $set . ' WHERE id = ?')->execute([...array_values($data), $id]);
    }

    public function delete(int $id): void
    {
        $this->pdo->prepare('DELETE FROM ' . $this->table . ' WHERE id = ?')->execute([$id]);
    }

    public function count(): int
    {
        return (int)$this->pdo->query('SELECT COUNT(*) FROM ' . $this->table)->fetchColumn();
    }

    public function exists(string $table, int $id): bool
    {
        $statement = $this->pdo->prepare('SELECT 1 FROM ' . Database::quote($table) . ' WHERE id = ?');
        $statement->execute([$id]);
        return (bool)$statement->fetchColumn();
    }

    public function isTaken(string $column, mixed $value, ?int $exceptId): bool
    {
        $statement = $this->pdo->prepare('SELECT 1 FROM ' . $this->table . ' WHERE ' . Database::quote($column) . ' = ? AND id <> ?');
        $statement->execute([$value, $exceptId ?? 0]);
        return (bool)$statement->fetchColumn();
    }

    /** Opciones de una referencia: id → texto de la columna visible del destino. */
    public function options(array $reference, ?array $ids = null): array
    {
        $label = Database::quote($reference['display_column']);
        $sql = 'SELECT id, ' . $label . ' AS label FROM ' . Database::quote($reference['table']);
        if ($ids !== null) {
            if ($ids === []) {
                return [];
            }
            $sql .= ' WHERE id IN (' . implode(', ', array_map('intval', $ids)) . ')';
        }
        $options = [];
        foreach ($this->pdo->query($sql . ' ORDER BY ' . $label . ' LIMIT 500') as $row) {
            $options[(int)$row['id']] = (string)($row['label'] ?? '#' . $row['id']);
        }
        return $options;
    }

    /** Textos visibles de las referencias presentes en las filas, por nombre de atributo. */
    public function labels(array $rows): array
    {
        $labels = [];
        foreach ($this->entity['attributes'] as $name => $attribute) {
            if ($attribute['reference'] !== null) {
                $ids = array_filter(array_column($rows, $attribute['column']), fn ($id) => $id !== null);
                $labels[$name] = $this->options($attribute['reference'], array_values(array_unique($ids)));
            }
        }
        return $labels;
    }

    /** Registro con claves por nombre de atributo, como lo devuelve la API. */
    public function present(array $row): array
    {
        $data = ['id' => (int)$row['id']];
        foreach ($this->entity['attributes'] as $name => $attribute) {
            $value = $row[$attribute['column']];
            $data[$name] = match ($attribute['type']) {
                'integer', 'reference' => $value === null ? null : (int)$value,
                'boolean' => $value === null ? null : (bool)$value,
                'decimal', 'currency' => $value === null ? null : (float)$value,
                default => $value,
            };
        }
        return $data + ['created_at' => $row['created_at'], 'updated_at' => $row['updated_at']];
    }
}
