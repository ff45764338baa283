-- The database that the README's start uses. Against the shipped definitions (src/normal.sql,
-- src/aggressive.sql) IX_TRANSACTIONS_TIME is Normal, IX_TRANSACTIONS_CARD is OutOfSync,
-- IX_TRANSACTIONS_READER is Missing and IX_TRANSACTIONS_OLD is Deleted.
INSERT INTO TRANSACTIONS (TransTime, CardNumber, ReaderID, EventCode) VALUES ('2026-12-01 08:01', 10452, 3, 1)
INSERT INTO TRANSACTIONS (TransTime, CardNumber, ReaderID, EventCode) VALUES ('2026-12-01 08:03', 10977, 3, 1)
INSERT INTO TRANSACTIONS (TransTime, CardNumber, ReaderID, EventCode) VALUES ('2026-12-01 08:15', 10452, 7, 2)
INSERT INTO TRANSACTIONS (TransTime, CardNumber, ReaderID, EventCode) VALUES ('2026-12-01 09:30', 11203, 5, 1)
INSERT INTO DNASettings (SettingName, StationName, ValueSetting1) VALUES ('Uses Segregation', 'GlobalDNA', '1')
CREATE NONCLUSTERED INDEX IX_TRANSACTIONS_TIME ON TRANSACTIONS (TransTime, CardNumber) INCLUDE (ReaderID)
CREATE NONCLUSTERED INDEX IX_TRANSACTIONS_CARD ON TRANSACTIONS (CardNumber)
CREATE NONCLUSTERED INDEX IX_TRANSACTIONS_OLD ON TRANSACTIONS (EventCode)
