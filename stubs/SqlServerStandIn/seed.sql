-- Seed of the SQL Server stand-in (SQLite): a small practice database with two patients.
CREATE TABLE Patients (PatientID INTEGER PRIMARY KEY, LastName NVARCHAR(100), BirthDate DATE);
CREATE TABLE Medications (
    PatientID INTEGER, MedicationName NVARCHAR(200), PharmaNr NVARCHAR(20), IsCompound BIT,
    IsPermanent BIT, LastIssuedAt DATETIME, ShouldLastUntil DATETIME, Signature NVARCHAR(200),
    AlternativeSignature NVARCHAR(200));
INSERT INTO Patients VALUES (1, 'Muster', '1984-03-07'), (2, 'Beispiel', '1950-11-30');
INSERT INTO Medications VALUES
    (1, 'Ramipril 5 mg', '01234567', 0, 1, datetime('now', '-20 months'), NULL, '1-0-0', NULL),
    (1, 'Ibuprofen 400 mg', '07654321', 0, 0, datetime('now', '-2 months'), datetime('now', '-1 months'), '1-1-1', 'bei Bedarf'),
    (1, 'Salbe (Rezeptur)', '09999999', 1, 0, datetime('now', '-14 months'), NULL, NULL, NULL),
    (2, 'Metformin 500 mg', '01111111', 0, 1, datetime('now', '-1 months'), NULL, '1-0-1', NULL);
