-- Stand-in for an estimate database that AMP makes: its groups (GRUP), items (YM) and prices (BFPOZ).
Create Table GRUP (SATIRSNO INTEGER, MASTERSNO INTEGER, GRUPKODU TEXT(20), GRUPADI TEXT(255))
GO
Create Table BFPOZ (POZSNO INTEGER, BIRIMI TEXT(10), FBAY DOUBLE)
GO
Create Table YM (SATIRSNO INTEGER, MASTERSNO INTEGER, POZSNO INTEGER, POZNO TEXT(20), TANIMI TEXT(255))
GO
Insert Into GRUP Values (1, 0, '01', 'Structure'), (2, 1, '01.1', 'Concrete works')
GO
Insert Into BFPOZ Values (100, 'm3', 85.5), (200, 'm2', 12.25)
GO
Insert Into YM Values (11, 2, 100, 'C25', 'Concrete C25'), (12, 2, 200, 'F01', 'Formwork')
