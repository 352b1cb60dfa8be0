-- Seed of the SQL Server stand-in's SQLite database: a few rows of the kind the portal asks for.
CREATE TABLE Kontrahenci (Id INTEGER PRIMARY KEY, Kod TEXT NOT NULL, Nazwa TEXT NOT NULL, Kraj TEXT NOT NULL);
INSERT INTO Kontrahenci (Kod, Nazwa, Kraj) VALUES
  ('ABC', 'ABC Sp. z o.o.', 'PL'),
  ('NORDIC', 'Nordic Trade AB', 'SE'),
  ('XYZ', 'XYZ S.A.', 'PL');
CREATE TABLE Towary (Id INTEGER PRIMARY KEY, Kod TEXT NOT NULL, Nazwa TEXT NOT NULL, Cena REAL NOT NULL, Stan INTEGER, Zdjecie BLOB);
INSERT INTO Towary (Kod, Nazwa, Cena, Stan, Zdjecie) VALUES
  ('T-100', 'Towar 100', 100.0, 12, X'89504E470D0A1A0A'),
  ('T-200', 'Towar 200', 25.5, 0, X'0102FF'),
  ('T-300', 'Towar 300', 7.99, NULL, NULL);
