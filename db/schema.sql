-- The portal's tables, for MariaDB in MSSQL mode (database dbo, so [dbo].[X] and X name the same table).
CREATE TABLE PR_SystemSettings (
    BruteForceAttempts INT NOT NULL DEFAULT 5,
    BuildNo INT NOT NULL,
    BackgroundImage VARCHAR(255) NULL,
    CSSFile VARCHAR(255) NULL,
    EnrollmentError VARCHAR(1000) NULL,
    SubscriptionError VARCHAR(1000) NULL,
    VerificationPolicyError VARCHAR(1000) NULL,
    LogoFileName VARCHAR(255) NULL,
    UseRegExMatchingBadPasswords BOOLEAN NULL,
    PwnedCheck BOOLEAN NULL,
    ShowDomainList BOOLEAN NOT NULL DEFAULT 0,
    ExitReturnURL VARCHAR(1000) NULL
);

CREATE TABLE PR_ADDomains (
    ADDomainNetBIOS VARCHAR(100) NOT NULL PRIMARY KEY,
    DomainLabel VARCHAR(255) NULL,
    FQDN VARCHAR(255) NOT NULL DEFAULT '',
    DomainControllerFQDN VARCHAR(255) NOT NULL DEFAULT ''
);

CREATE TABLE PR_BadPasswords (
    BadPassword VARCHAR(255) NOT NULL
);

CREATE TABLE PR_Questions (
    QuestionID INT NOT NULL PRIMARY KEY,
    Question VARCHAR(500) NOT NULL
);

CREATE TABLE PR_VerificationPolicies (
    PolicyID INT NOT NULL PRIMARY KEY,
    VerificationMethod INT NOT NULL,
    PinCodeLength INT NOT NULL DEFAULT 6,
    PinCodeExpiryMinutes INT NOT NULL DEFAULT 5
);

CREATE TABLE PR_PasswordPolicies (
    PolicyID INT NOT NULL PRIMARY KEY,
    MinimumLowerCaseCharacters INT NOT NULL DEFAULT 0,
    MinimumUpperCaseCharacters INT NOT NULL DEFAULT 0,
    MinimumNumericCharacters INT NOT NULL DEFAULT 0,
    MinimumSymbolCharacters INT NOT NULL DEFAULT 0,
    PreferredPasswordLength INT NOT NULL DEFAULT 8,
    RequiresUpperAndLowerCase BOOLEAN NOT NULL DEFAULT 0,
    FailedResetMessage VARCHAR(1000) NOT NULL DEFAULT ''
);

-- UserID is DOMAIN\name; the provider user names and SID are never NULL, the secrets hold "SID¿value" encrypted.
CREATE TABLE PR_Users (
    UserID VARCHAR(255) NOT NULL PRIMARY KEY,
    UserPrincipalName VARCHAR(255) NOT NULL DEFAULT '',
    FirstName VARCHAR(100) NOT NULL DEFAULT '',
    Surname VARCHAR(100) NOT NULL DEFAULT '',
    Enrolled BOOLEAN NOT NULL DEFAULT 0,
    SID VARCHAR(100) NOT NULL DEFAULT '',
    VerificationPolicyID INT NULL,
    PasswordPolicyID INT NULL,
    RADIUSUserName VARCHAR(255) NOT NULL DEFAULT '',
    SecurIDUserID VARCHAR(255) NOT NULL DEFAULT '',
    AuthAnvilUsername VARCHAR(255) NOT NULL DEFAULT '',
    DuoUserName VARCHAR(255) NOT NULL DEFAULT '',
    SafeNetUserName VARCHAR(255) NOT NULL DEFAULT '',
    OTPSecretKey VARBINARY(1024) NULL,
    OTPType VARCHAR(10) NOT NULL DEFAULT 'TOTP',
    TOTPTimeStep INT NOT NULL DEFAULT 30,
    TOTPClockDrift INT NOT NULL DEFAULT 1,
    HOTPUserCounter BIGINT NOT NULL DEFAULT 0,
    HOTPOTPDigits INT NOT NULL DEFAULT 6,
    GoogleTFSecretKey VARBINARY(1024) NULL,
    PINNumber VARBINARY(1024) NULL,
    TempPinCodeEmailAddress VARBINARY(1024) NULL,
    Question1ID INT NOT NULL DEFAULT 0,
    Question2ID INT NOT NULL DEFAULT 0,
    Question3ID INT NOT NULL DEFAULT 0,
    Answer1 VARBINARY(1024) NULL,
    Answer2 VARBINARY(1024) NULL,
    Answer3 VARBINARY(1024) NULL
);

CREATE TABLE PR_Auditing (
    AuditID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    AuditDateTime DATETIME NOT NULL,
    UserID VARCHAR(255) NOT NULL,
    FirstName VARCHAR(100) NOT NULL DEFAULT '',
    Surname VARCHAR(100) NOT NULL DEFAULT '',
    Activity VARCHAR(255) NOT NULL,
    Description TEXT NOT NULL
);

CREATE TABLE DebugInfo (
    DebugID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    DebugDateTime DATETIME NOT NULL,
    Category VARCHAR(255) NOT NULL,
    DebugInformation TEXT NOT NULL,
    EventType VARCHAR(50) NOT NULL
);
