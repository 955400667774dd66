DROP TABLE IF EXISTS clientes, llamadas;
CREATE TABLE clientes (id int PRIMARY KEY, nombre text NOT NULL, saldo numeric(10, 2), alta timestamp DEFAULT now());
-- One row per run of listar_clientes.
CREATE TABLE llamadas (id serial PRIMARY KEY);

-- The OleDb flavour, through Npgsql's SELECT * FROM name($1, ...).
CREATE OR REPLACE FUNCTION listar_clientes(minimo numeric, maximo numeric) RETURNS TABLE (id int, nombre text, saldo numeric) AS $$
BEGIN
  INSERT INTO llamadas DEFAULT VALUES;
  RETURN QUERY SELECT c.id, c.nombre, c.saldo FROM clientes c WHERE coalesce(c.saldo, 0) BETWEEN minimo AND maximo ORDER BY c.id;
END $$ LANGUAGE plpgsql;

CREATE OR REPLACE FUNCTION fallar_listado() RETURNS TABLE (id int) AS $$
BEGIN
  RAISE EXCEPTION 'fallo provocado';
END $$ LANGUAGE plpgsql;

-- The OracleClient flavour, through the stand-in: the schema stands for the Oracle package.
CREATE SCHEMA IF NOT EXISTS pkg_clientes;

CREATE OR REPLACE FUNCTION pkg_clientes.sumar(a int, b int) RETURNS int AS $$ SELECT a + b $$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION pkg_clientes.dividir(dividendo int, OUT cociente int, INOUT resto int) AS $$
  SELECT dividendo / resto, dividendo % resto
$$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION pkg_clientes.renombrar(p_id int, p_nombre text, p_alta timestamp) RETURNS void AS $$
  UPDATE clientes SET nombre = p_nombre, alta = p_alta WHERE id = p_id
$$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION pkg_clientes.listar(minimo numeric) RETURNS refcursor AS $$
DECLARE
  v_cursor refcursor;
BEGIN
  OPEN v_cursor FOR SELECT id, nombre, saldo FROM clientes WHERE coalesce(saldo, 0) >= minimo ORDER BY id;
  RETURN v_cursor;
END $$ LANGUAGE plpgsql;
