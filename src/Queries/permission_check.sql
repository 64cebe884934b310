-- Birthdate of one patient, a single DATE column; no row for an unknown patient.
SELECT p.BirthDate FROM Patients p WHERE p.PatientID = @PatientID
