-- Obiectele proprii ale bazei de date master pe care le foloseste ElveNo, in forma lor cea mai simpla, in dialectul
-- PostgreSQL pe care il vorbeste stand-in-ul SqlClient (vezi README). stubs/sqlserver/start le ruleaza la fiecare
-- pornire si pastreaza datele existente.

-- Parametrii: ('UC', 'OTP', 1, '1') cere codul OTP la autentificare, ('UC', 'SIDADMIN', 1, ...) e semnatura administratorului
create table if not exists par (tip_par text not null, par text not null, val_logica int not null, valoare text, primary key (tip_par, par));
insert into par values ('UC', 'SIDADMIN', 1, 'sa') on conflict do nothing;

-- Cheile OTP ale utilizatorilor
create table if not exists NexusSetup (utilizator text primary key, cheie text not null);

-- Ceva cand programul e blocat: baza de date are nevoie de actualizare (exista tabela VersiuneBD)
create or replace function sp_lock() returns setof int language sql as
$$ select 1 from sysobjects s where s.name = 'VersiuneBD' and s.type = 'U' limit 1 $$;

-- Versiunea serverului: 22000000 pentru SQL Server 2022 (16.x), cu un milion mai mult sau mai putin pe versiune
create or replace function sp_version() returns int language sql as
$$ select (split_part(serverproperty('ProductVersion'), '.', 1)::int + 6) * 1000000 $$;

-- Semnatura administratorului, nimic cand lipseste
create or replace function sp_sidadmin() returns setof text language sql as
$$ select valoare from par where tip_par = 'UC' and par = 'SIDADMIN' and val_logica = 1 $$;

-- Modulele si executabilele programului, pe versiuni, comprimate deflate
create table if not exists Assemblies (
    ID serial primary key,
    Nume text not null,
    Versiune text not null,
    Cultura text not null default '',
    TokenPublic text not null default '',
    VersiuneFisier text not null,
    Blob bytea not null,
    unique (Nume, Versiune));
