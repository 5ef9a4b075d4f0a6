-- Esquema del módulo de reportes para MariaDB: tablas y un procedimiento por cada comando con nombre
-- (CommandsHelper.GetCommand("Reportes.Guardar") -> Reportes_Guardar). Se puede cargar de nuevo sobre sí mismo.

CREATE TABLE IF NOT EXISTS Reportes (
    Id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Nombre VARCHAR(100) NOT NULL UNIQUE,
    Titulo VARCHAR(255) NOT NULL,
    Grupos VARCHAR(255) NULL,
    Consulta TEXT NOT NULL,
    CveOrientacion VARCHAR(30) NOT NULL,
    CveTotales VARCHAR(30) NOT NULL,
    CveStatus VARCHAR(30) NOT NULL,
    ModificadoPor INT UNSIGNED NOT NULL
);

CREATE TABLE IF NOT EXISTS ReporteParametros (
    Id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
    IdReporte INT UNSIGNED NOT NULL,
    Nombre VARCHAR(100) NOT NULL,
    Descripcion VARCHAR(255) NULL,
    Titulo VARCHAR(255) NULL,
    Orden INT UNSIGNED NOT NULL,
    Valor VARCHAR(1000) NULL,
    Argumentos VARCHAR(1000) NULL,
    Campos VARCHAR(1000) NULL,
    CveTipo VARCHAR(30) NOT NULL,
    CveDato VARCHAR(30) NOT NULL,
    CveValor VARCHAR(30) NOT NULL,
    CveCalculo VARCHAR(30) NOT NULL,
    CveCampo VARCHAR(30) NOT NULL,
    CveStatus VARCHAR(30) NOT NULL,
    ModificadoPor INT UNSIGNED NOT NULL,
    FOREIGN KEY (IdReporte) REFERENCES Reportes (Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS ReporteSubreportes (
    Id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
    IdReporte INT UNSIGNED NOT NULL,
    Nombre VARCHAR(100) NOT NULL,
    Titulo VARCHAR(255) NULL,
    Grupos VARCHAR(255) NULL,
    CvePosicion VARCHAR(30) NOT NULL,
    CveOrientacion VARCHAR(30) NOT NULL,
    CveTotales VARCHAR(30) NOT NULL,
    CveStatus VARCHAR(30) NOT NULL,
    ModificadoPor INT UNSIGNED NOT NULL,
    FOREIGN KEY (IdReporte) REFERENCES Reportes (Id) ON DELETE CASCADE
);

DELIMITER //

CREATE OR REPLACE PROCEDURE Reportes_Guardar(INOUT P_Id INT UNSIGNED, P_Nombre VARCHAR(100), P_Titulo VARCHAR(255),
    P_Grupos VARCHAR(255), P_Consulta TEXT, P_CveOrientacion VARCHAR(30), P_CveTotales VARCHAR(30),
    P_CveStatus VARCHAR(30), P_Usuario INT UNSIGNED)
BEGIN
    IF P_Id = 0 THEN
        INSERT INTO Reportes (Nombre, Titulo, Grupos, Consulta, CveOrientacion, CveTotales, CveStatus, ModificadoPor)
        VALUES (P_Nombre, P_Titulo, P_Grupos, P_Consulta, P_CveOrientacion, P_CveTotales, P_CveStatus, P_Usuario);
        SET P_Id = LAST_INSERT_ID();
    ELSE
        UPDATE Reportes SET Nombre = P_Nombre, Titulo = P_Titulo, Grupos = P_Grupos, Consulta = P_Consulta,
            CveOrientacion = P_CveOrientacion, CveTotales = P_CveTotales, CveStatus = P_CveStatus, ModificadoPor = P_Usuario
        WHERE Id = P_Id;
    END IF;
END //

CREATE OR REPLACE PROCEDURE Reportes_ObtenerPorId(P_Id INT UNSIGNED)
BEGIN
    SELECT * FROM Reportes WHERE Id = P_Id;
    SELECT * FROM ReporteParametros WHERE IdReporte = P_Id ORDER BY Orden, Id;
    SELECT * FROM ReporteSubreportes WHERE IdReporte = P_Id ORDER BY Id;
END //

CREATE OR REPLACE PROCEDURE Reportes_ObtenerPorNombre(P_Nombre VARCHAR(100))
BEGIN
    DECLARE V_Id INT UNSIGNED;
    SET V_Id = (SELECT Id FROM Reportes WHERE Nombre = P_Nombre);
    CALL Reportes_ObtenerPorId(V_Id);
END //

CREATE OR REPLACE PROCEDURE Reportes_Obtener(P_CveStatus VARCHAR(30))
BEGIN
    SELECT * FROM Reportes WHERE P_CveStatus IN ('Todos', 'Ninguno') OR CveStatus = P_CveStatus ORDER BY Nombre;
END //

CREATE OR REPLACE PROCEDURE ReporteParametros_Guardar(INOUT P_Id INT UNSIGNED, P_IdReporte INT UNSIGNED,
    P_Nombre VARCHAR(100), P_Descripcion VARCHAR(255), P_Titulo VARCHAR(255), P_Orden INT UNSIGNED,
    P_Valor VARCHAR(1000), P_Argumentos VARCHAR(1000), P_Campos VARCHAR(1000), P_CveTipo VARCHAR(30),
    P_CveDato VARCHAR(30), P_CveValor VARCHAR(30), P_CveCalculo VARCHAR(30), P_CveCampo VARCHAR(30),
    P_CveStatus VARCHAR(30), P_Usuario INT UNSIGNED)
BEGIN
    IF P_Id = 0 THEN
        INSERT INTO ReporteParametros (IdReporte, Nombre, Descripcion, Titulo, Orden, Valor, Argumentos, Campos,
            CveTipo, CveDato, CveValor, CveCalculo, CveCampo, CveStatus, ModificadoPor)
        VALUES (P_IdReporte, P_Nombre, P_Descripcion, P_Titulo, P_Orden, P_Valor, P_Argumentos, P_Campos,
            P_CveTipo, P_CveDato, P_CveValor, P_CveCalculo, P_CveCampo, P_CveStatus, P_Usuario);
        SET P_Id = LAST_INSERT_ID();
    ELSE
        UPDATE ReporteParametros SET IdReporte = P_IdReporte, Nombre = P_Nombre, Descripcion = P_Descripcion,
            Titulo = P_Titulo, Orden = P_Orden, Valor = P_Valor, Argumentos = P_Argumentos, Campos = P_Campos,
            CveTipo = P_CveTipo, CveDato = P_CveDato, CveValor = P_CveValor, CveCalculo = P_CveCalculo,
            CveCampo = P_CveCampo, CveStatus = P_CveStatus, ModificadoPor = P_Usuario
        WHERE Id = P_Id;
    END IF;
END //

CREATE OR REPLACE PROCEDURE ReporteParametros_Eliminar(P_Id INT UNSIGNED)
BEGIN
    DELETE FROM ReporteParametros WHERE Id = P_Id;
END //

CREATE OR REPLACE PROCEDURE ReporteParametros_ObtenerPorId(P_Id INT UNSIGNED)
BEGIN
    SELECT * FROM ReporteParametros WHERE Id = P_Id;
END //

CREATE OR REPLACE PROCEDURE ReporteSubreportes_Guardar(INOUT P_Id INT UNSIGNED, P_IdReporte INT UNSIGNED,
    P_Nombre VARCHAR(100), P_Titulo VARCHAR(255), P_Grupos VARCHAR(255), P_CvePosicion VARCHAR(30),
    P_CveOrientacion VARCHAR(30), P_CveTotales VARCHAR(30), P_CveStatus VARCHAR(30), P_Usuario INT UNSIGNED)
BEGIN
    IF P_Id = 0 THEN
        INSERT INTO ReporteSubreportes (IdReporte, Nombre, Titulo, Grupos, CvePosicion, CveOrientacion, CveTotales,
            CveStatus, ModificadoPor)
        VALUES (P_IdReporte, P_Nombre, P_Titulo, P_Grupos, P_CvePosicion, P_CveOrientacion, P_CveTotales,
            P_CveStatus, P_Usuario);
        SET P_Id = LAST_INSERT_ID();
    ELSE
        UPDATE ReporteSubreportes SET IdReporte = P_IdReporte, Nombre = P_Nombre, Titulo = P_Titulo, Grupos = P_Grupos,
            CvePosicion = P_CvePosicion, CveOrientacion = P_CveOrientacion, CveTotales = P_CveTotales,
            CveStatus = P_CveStatus, ModificadoPor = P_Usuario
        WHERE Id = P_Id;
    END IF;
END //

CREATE OR REPLACE PROCEDURE ReporteSubreportes_Eliminar(P_Id INT UNSIGNED)
BEGIN
    DELETE FROM ReporteSubreportes WHERE Id = P_Id;
END //

CREATE OR REPLACE PROCEDURE ReporteSubreportes_ObtenerPorId(P_Id INT UNSIGNED)
BEGIN
    SELECT * FROM ReporteSubreportes WHERE Id = P_Id;
END //

DELIMITER ;
