-- Seed for the SQL Server stand-in when the README's examples run: store 1 points the code at the
-- stand-ins started as README shows (Engage CRM on 14331, Scalapay on 14332, Cashmatic on 14333).
DELETE FROM StoreSetup WHERE StoreId = 1 AND ParameterName IN ('EngageCRMEnvironment', 'EngageCRMTenantId', 'EngageCRMClientId',
    'EngageCRMClientSecret', 'EngageCRMEndpoint', 'EngageCRMApplicationId', 'EngageCRMSharedSecret', 'EngageCRMAccountNumber', 'Scalapay', 'CSMEndpoint');
INSERT INTO StoreSetup (StoreId, CashRegister, ParameterName, ParameterAttribute, ParameterValue, ParameterDescription, IsSystemSetting) VALUES
    (1, NULL, 'EngageCRMEnvironment', NULL, 'test', '', 1),
    (1, NULL, 'EngageCRMTenantId', NULL, 'tenant-1', '', 1),
    (1, NULL, 'EngageCRMClientId', NULL, 'pos-client', '', 1),
    (1, NULL, 'EngageCRMClientSecret', NULL, 'pos-secret', '', 1),
    (1, NULL, 'EngageCRMEndpoint', NULL, 'http://127.0.0.1:14331/api/v1', '', 1),
    (1, NULL, 'EngageCRMApplicationId', NULL, 'pos-app', '', 1),
    (1, NULL, 'EngageCRMSharedSecret', NULL, 'shared-secret', '', 1),
    (1, NULL, 'EngageCRMAccountNumber', NULL, 'STORE-0001', '', 1),
    (1, NULL, 'Scalapay', 'HttpAddress', 'http://127.0.0.1:14332', '', 1),
    (1, NULL, 'Scalapay', 'StoreToken', 'store-token-1', '', 1),
    (1, NULL, 'CSMEndpoint', 'CSMTUri', 'http://127.0.0.1:14333', '', 1);
DELETE FROM FidelityRedemptionRules;
INSERT INTO FidelityRedemptionRules (FidelityRedemptionRuleId, FidelityCardTypeId, Description, Points, DiscountValue) VALUES
    (1, 1, '5 EUR voucher', 0, 5.00),
    (2, 1, '15 EUR voucher', 500, 15.00),
    (3, 1, '40 EUR voucher', 1000, 40.00);
