-- The program's database on MariaDB (stand-in for SQL Server): every table and column the files use.
CREATE TABLE T_REPORTTYP (REPORTTYP_ID INT NOT NULL PRIMARY KEY, NAME VARCHAR(100));
