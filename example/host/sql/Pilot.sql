CREATE TABLE Company (Company varchar(8) NOT NULL, Name varchar(50) NULL);
