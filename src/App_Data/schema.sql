-- PostgreSQL schema of the site's database (names unquoted, so folded to lower case).
CREATE TABLE AspNetUsers (
    Id text PRIMARY KEY,
    UserName text NOT NULL UNIQUE,
    Email text,
    PasswordHash text,
    SecurityStamp text,
    LockoutEnabled boolean NOT NULL DEFAULT false,
    LockoutEndDateUtc timestamp,
    AccessFailedCount int NOT NULL DEFAULT 0
);
CREATE TABLE AspNetRoles (
    Id text PRIMARY KEY,
    Name text NOT NULL UNIQUE
);
CREATE TABLE AspNetUserRoles (
    UserId text NOT NULL REFERENCES AspNetUsers (Id) ON DELETE CASCADE,
    RoleId text NOT NULL REFERENCES AspNetRoles (Id) ON DELETE CASCADE,
    PRIMARY KEY (UserId, RoleId)
);
CREATE TABLE vi_userprofiles (
    id serial PRIMARY KEY,
    UserId text NOT NULL REFERENCES AspNetUsers (Id) ON DELETE CASCADE,
    email text,
    firstname text,
    lastname text,
    phone text,
    address text,
    createdat timestamp,
    RoleName text
);
CREATE TABLE vi_VehRecords (
    id serial PRIMARY KEY,
    veh_no int,
    datasource text,
    datatype text,
    cost_category text,
    datatype_nbr text,
    vin text,
    year int,
    make text,
    model_from_invoice text,
    equip_pkg text,
    model text,
    trim text,
    trim_short text,
    engine text,
    transmission text,
    drivetrain text,
    package_code text,
    included text,
    option_name text,
    price_retail numeric,
    cost numeric,
    profit numeric,
    lender numeric,
    manheim numeric
);

INSERT INTO AspNetRoles (Id, Name) VALUES ('1', 'Administrators'), ('2', 'Users');
-- The administrator signs in as admin with the password Admin123 (README).
INSERT INTO AspNetUsers (Id, UserName, Email, PasswordHash, SecurityStamp, LockoutEnabled)
VALUES ('00000000-0000-0000-0000-000000000001', 'admin', 'admin@localhost', '6PedWwhT2mWXr8soRr98nlx6s9U0FUR0dlx9vUsq72byzB1BeWtQK1p2qK2b3pu4', '5a1d0c8e-0000-4000-8000-000000000001', true);
INSERT INTO AspNetUserRoles (UserId, RoleId) VALUES ('00000000-0000-0000-0000-000000000001', '1');
