-- The store tables that the built code reads or writes, with only the columns it uses.
CREATE TABLE StoreSetup (
    StoreId INT NULL,
    CashRegister INT NULL,
    ParameterName NVARCHAR(100) NOT NULL,
    ParameterAttribute NVARCHAR(100) NULL,
    ParameterValue NVARCHAR(4000) NULL,
    ParameterDescription NVARCHAR(4000) NULL,
    IsSystemSetting BIT NOT NULL DEFAULT 0
);

CREATE TABLE Contacts (
    ContactId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    ExternalCode NVARCHAR(100) NULL
);

CREATE TABLE FidelityCards (
    ContactId UNIQUEIDENTIFIER NOT NULL,
    FidelityCardTypeId INT NOT NULL,
    CardBarcode NVARCHAR(50) NOT NULL PRIMARY KEY,
    IsEnabled BIT NOT NULL,
    ActivationStoreId INT NULL,
    ActivationTime DATETIME NULL,
    PendingRequestTime DATETIME NULL
);

CREATE TABLE FidelityRedemptionRules (
    FidelityRedemptionRuleId INT NOT NULL PRIMARY KEY,
    FidelityCardTypeId INT NOT NULL,
    Description NVARCHAR(200) NULL,
    Points INT NOT NULL,
    DiscountValue DECIMAL(18, 2) NOT NULL
);
