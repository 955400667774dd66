DROP TABLE IF EXISTS clientes;
CREATE TABLE clientes (id INT PRIMARY KEY, nombre VARCHAR(50) NOT NULL, saldo DECIMAL(10, 2) NULL) ENGINE = InnoDB;

-- BIGINT, so that the int delegate gets the long that MySqlConnector returns converted.
CREATE OR REPLACE FUNCTION sumar(a INT, b INT) RETURNS BIGINT DETERMINISTIC RETURN a + b;

CREATE OR REPLACE PROCEDURE dividir(IN dividendo INT, OUT cociente INT, INOUT resto INT)
BEGIN
  SET cociente = dividendo DIV resto;
  SET resto = dividendo MOD resto;
END;

CREATE OR REPLACE PROCEDURE renombrar_cliente(IN p_id INT, IN p_nombre VARCHAR(50))
  UPDATE clientes SET nombre = p_nombre WHERE id = p_id;

CREATE OR REPLACE PROCEDURE fallar()
  SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'fallo provocado';
