-- Medication list of one patient: the permanent medications when @SendPermanent = 1, and the
-- others issued within the last @Months calendar months. Column order as GetMedicationsAsync reads it.
SELECT m.MedicationName, m.PharmaNr, m.IsCompound, m.IsPermanent, YEAR(p.BirthDate), m.LastIssuedAt,
       m.ShouldLastUntil, m.Signature, m.AlternativeSignature
FROM Medications m
JOIN Patients p ON p.PatientID = m.PatientID
WHERE m.PatientID = @PatientID
  AND ((m.IsPermanent = 1 AND @SendPermanent = 1)
    OR (m.IsPermanent = 0
        AND (YEAR(GETDATE()) - YEAR(m.LastIssuedAt)) * 12 + MONTH(GETDATE()) - MONTH(m.LastIssuedAt) <= @Months))
ORDER BY m.MedicationName
