ATTACH DATABASE ':memory:' AS Person;
CREATE TABLE Person.Address (AddressID INTEGER PRIMARY KEY, AddressLine1 TEXT NOT NULL, AddressLine2 TEXT, City TEXT NOT NULL, StateProvinceID INTEGER NOT NULL, PostalCode TEXT NOT NULL, rowguid TEXT NOT NULL, ModifiedDate TEXT NOT NULL);
INSERT INTO Person.Address VALUES
(1, '1970 Napa Ct.', NULL, 'Bothell', 79, '98011', '9aadcb0d-36cf-483f-84d8-585c2d4ec6e9', '2007-12-04 00:00:00'),
(2, '9833 Mt. Dias Blv.', 'Suite 200', 'Bothell', 79, '98011', '32a54b9e-e034-4bfb-b573-a71cde60d8c0', '2008-11-30 00:00:00'),
(3, '7484 Roundtree Drive', NULL, 'Bothell', 79, '98011', '4c506923-6d1b-452c-a07c-baa6f5b142a4', '2013-03-07 00:00:00');
