-- Obiectele proprii ale bazei de date NEXUS pe care le foloseste Nexus, in forma lor cea mai simpla, in dialectul
-- PostgreSQL pe care il vorbeste stand-in-ul SqlClient (vezi README). stubs/sqlserver/start le ruleaza la fiecare
-- pornire si pastreaza datele existente.
create schema if not exists dbo;

-- Utilizatorii programului; fiecare are si un login pe server, cu parola lui
create table if not exists utilizatori (id serial primary key, utilizator text not null unique);
insert into utilizatori (utilizator) values ('ion') on conflict do nothing;

-- Id-ul utilizatorului, eroare pentru cine nu e utilizator al programului
create or replace function GetIDUtilizator(aUtilizator text, aParola text) returns int
language plpgsql security definer as $$
declare rezultat int;
begin
    select u.id into rezultat from utilizatori u where u.utilizator = aUtilizator;
    if rezultat is null then
        raise exception 'Utilizatorul % nu are acces la Nexus', aUtilizator;
    end if;
    return rezultat;
end $$;

-- Autentificarea in doi pasi: tipul ei ('Timp' cere codul TOTP), nimic cand nu e ceruta
create table if not exists dbo.wTip2FA (tip text not null);
create or replace function dbo.wfUN2FA() returns text language sql as $$ select tip from dbo.wTip2FA limit 1 $$;

-- Cheile OTP ale utilizatorilor
create table if not exists dbo.wCheieOTPBackup (utilizator text not null, cheie text not null);
create or replace function dbo.wfUNCheieOTP(aUtilizator text) returns text language sql as
$$ select cheie from dbo.wCheieOTPBackup where utilizator = aUtilizator limit 1 $$;

-- Semnatura administratorului, ceruta la pornire
create table if not exists web_signaturesall (semnatura text primary key, isvalid int not null);
insert into web_signaturesall values ('XxXDATEUTILIZATORXxX', 1) on conflict do nothing;

-- Executabilele programului, pe versiuni, comprimate deflate
create table if not exists versiuniExecutabile (aplicatia text not null, versiune text not null, fisier bytea not null, primary key (aplicatia, versiune));

-- Modulele programului, pe versiuni, comprimate deflate
create table if not exists dll (
    id serial primary key,
    aplicatia text not null,
    versiune text not null,
    cultureToken text not null default '',
    publicToken text not null default '',
    fileVersion text not null,
    inUz int not null default 1,
    fisier bytea not null,
    unique (aplicatia, versiune));
