-- The rows the portal needs to start: its settings (the build it checks, the domain list shown), one verification
-- policy for each method and a default password policy.
INSERT INTO PR_SystemSettings (BruteForceAttempts, BuildNo, ShowDomainList) VALUES (5, 8627, 1);

INSERT INTO PR_VerificationPolicies (PolicyID, VerificationMethod, PinCodeLength, PinCodeExpiryMinutes) VALUES
    (1, 1, 6, 5), (2, 2, 6, 5), (3, 3, 6, 5), (4, 4, 6, 5), (5, 5, 6, 5),
    (6, 6, 6, 5), (7, 7, 6, 5), (8, 8, 6, 5), (9, 9, 4, 5), (10, 10, 6, 5);

INSERT INTO PR_PasswordPolicies (PolicyID, MinimumLowerCaseCharacters, MinimumUpperCaseCharacters, MinimumNumericCharacters, MinimumSymbolCharacters, PreferredPasswordLength, RequiresUpperAndLowerCase, FailedResetMessage)
    VALUES (1, 1, 1, 1, 0, 8, 1, '');

INSERT INTO PR_Questions (QuestionID, Question) VALUES
    (1, 'What was the name of your first pet?'),
    (2, 'In which city were you born?'),
    (3, 'What was the make of your first car?'),
    (4, 'What is your mother''s maiden name?');
