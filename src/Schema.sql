-- The catalogue's four tables, for MariaDB. Column names follow the entities in
-- Mirero/SaasCore/Share/DraraNixs; `Column` and `Describe` are reserved words.
CREATE TABLE WELTENEX_DbTable (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    DbTable VARCHAR(128),
    DbTableName VARCHAR(128),
    KeyColumn VARCHAR(128),
    KeyColumnType VARCHAR(64),
    TableInfoId INT NOT NULL DEFAULT 0,
    `Describe` VARCHAR(512)
);

CREATE TABLE WELTENEX_DbTableColumn (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    FId INT NOT NULL,
    `Column` VARCHAR(128),
    ColumnName VARCHAR(128),
    ColumnType VARCHAR(64),
    IsMayNull BOOLEAN NOT NULL DEFAULT FALSE,
    IsPrimaryKey BOOLEAN NOT NULL DEFAULT FALSE,
    DefaultValue VARCHAR(256),
    `Describe` VARCHAR(512)
);

CREATE TABLE WELTENEX_DbTableFKey (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    FId INT NOT NULL,
    FColumnId INT NOT NULL,
    FKeyColumnId INT NOT NULL,
    `Describe` VARCHAR(512)
);

CREATE TABLE WELTENEX_DbTableFKeyRelation (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    FId INT NOT NULL,
    FKeyId INT NOT NULL,
    RColumnId INT NOT NULL,
    RKeyColumnId INT NOT NULL
);
