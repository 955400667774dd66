CREATE SCHEMA pkg_ejemplo;
CREATE TABLE pkg_ejemplo.productos (id int PRIMARY KEY, nombre text NOT NULL, precio numeric(10, 2) NOT NULL);

CREATE FUNCTION pkg_ejemplo.listar_productos(precio_minimo numeric) RETURNS refcursor AS $$
DECLARE
  v_cursor refcursor;
BEGIN
  OPEN v_cursor FOR SELECT id, nombre, precio FROM pkg_ejemplo.productos WHERE precio >= precio_minimo ORDER BY id;
  RETURN v_cursor;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION pkg_ejemplo.contar_productos(precio_minimo numeric) RETURNS int AS $$
  SELECT count(*)::int FROM pkg_ejemplo.productos WHERE precio >= precio_minimo
$$ LANGUAGE sql;
