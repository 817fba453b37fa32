-- Stand-in for the app server's database, which can't be had here: the plainest data that the
-- stand-in app server (AppServer.cs) loads into its in-memory SQLite database on first use.
create table usuarios (usuario text primary key, clave text, nombre text, empresa text);
create table empresas (codigo text primary key, nombre text);
create table smrecursos (codigo text primary key, ruta text, nombre text);
create table salidas (usuario text, programa text, fecha text);
create table empleados (codigo integer primary key, nombre text, salario real);

insert into empresas values ('01', 'Empresa principal');
insert into usuarios values ('admin', 'admin123', 'Administrador', '01');
insert into usuarios values ('consulta', 'consulta123', 'Usuario de consulta', '01');
insert into smrecursos values ('NMRNOMIN', 'reportes/nomina/', 'nomina.rpt');
insert into smrecursos values ('NMREMPLE', 'reportes/empleados/', 'empleados.rpt');
insert into empleados values (1, 'Ana Torres', 2500);
insert into empleados values (2, 'Luis Gómez', 900);
insert into empleados values (3, 'Marta Ruiz', 1800);
