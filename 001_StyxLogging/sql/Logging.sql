-- Log schema of Styx.Logging (DbLogProvider) for MariaDB.
-- Tables and procedures carry the prefix "Styx_"; for another prefix replace it, e.g.
--   sed 's/Styx_/app_/g' Logging.sql | mysql mydb
-- MsSqlDataProvider calls a procedure as <dbo>.<prefix>Name, so its <dbo> setting names the
-- database that holds them. Every procedure ends with the two outputs MsSqlDataProvider always
-- passes; a failed ResultCode with ResultCodeClass becomes a ResultCodeException of DbResults.

CREATE TABLE IF NOT EXISTS Styx_LogSeverities (
    Id INT NOT NULL PRIMARY KEY,
    Name VARCHAR(64) NOT NULL
);

CREATE TABLE IF NOT EXISTS Styx_LogCategories (
    Id INT NOT NULL PRIMARY KEY,
    Name VARCHAR(64) NOT NULL
);

CREATE TABLE IF NOT EXISTS Styx_Log (
    Id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    TimeTrace DATETIME(6) NOT NULL,
    SeverityId INT NOT NULL,
    CategoryId INT NOT NULL,
    Component VARCHAR(256) NULL,
    Message TEXT NULL,
    MessageHash INT NOT NULL,
    StackTrace TEXT NULL,
    StackTraceHash INT NOT NULL,
    ExtendedInfo TEXT NULL,
    ThreadId INT NULL,
    INDEX (SeverityId)
);

DELIMITER //

CREATE OR REPLACE PROCEDURE Styx_Log_AddData(IN TimeTrace DATETIME(6), IN Severity INT, IN Component VARCHAR(256),
    IN Category INT, IN Message TEXT, IN MessageHash INT, IN StackTrace TEXT, IN StackTraceHash INT,
    IN ExtendedInfo TEXT, IN ThreadId INT, OUT ResultCode INT, OUT ResultCodeClass CHAR(36))
BEGIN
    INSERT INTO Styx_Log (TimeTrace, SeverityId, CategoryId, Component, Message, MessageHash, StackTrace, StackTraceHash, ExtendedInfo, ThreadId)
    VALUES (TimeTrace, Severity, Category, Component, Message, MessageHash, StackTrace, StackTraceHash, ExtendedInfo, ThreadId);
    SET ResultCode = 0, ResultCodeClass = NULL;
END //

CREATE OR REPLACE PROCEDURE Styx_Log_GetLogs(OUT ResultCode INT, OUT ResultCodeClass CHAR(36))
BEGIN
    SELECT Id, TimeTrace, Component, CategoryId, SeverityId, Message, ExtendedInfo, StackTrace, ThreadId
    FROM Styx_Log ORDER BY Id;
    SET ResultCode = 0, ResultCodeClass = NULL;
END //

CREATE OR REPLACE PROCEDURE Styx_Log_GetLogsBySeverity(IN SeverityId VARCHAR(11), OUT ResultCode INT, OUT ResultCodeClass CHAR(36))
BEGIN
    SELECT l.Id, l.TimeTrace, l.Component, l.CategoryId, l.SeverityId, l.Message, l.ExtendedInfo, l.StackTrace, l.ThreadId
    FROM Styx_Log l WHERE l.SeverityId = CAST(SeverityId AS SIGNED) ORDER BY l.Id;
    SET ResultCode = 0, ResultCodeClass = NULL;
END //

CREATE OR REPLACE PROCEDURE Styx_Log_DeleteLogs(OUT ResultCode INT, OUT ResultCodeClass CHAR(36))
BEGIN
    DELETE FROM Styx_Log;
    SET ResultCode = 0, ResultCodeClass = NULL;
END //

CREATE OR REPLACE PROCEDURE Styx_LogSeverity_GetSeverities(OUT ResultCode INT, OUT ResultCodeClass CHAR(36))
BEGIN
    SELECT Id, Name FROM Styx_LogSeverities ORDER BY Id;
    SET ResultCode = 0, ResultCodeClass = NULL;
END //

CREATE OR REPLACE PROCEDURE Styx_LogSeverity_UpdateSeverity(IN Id INT, IN Name VARCHAR(64), OUT ResultCode INT, OUT ResultCodeClass CHAR(36))
BEGIN
    INSERT INTO Styx_LogSeverities (Id, Name) VALUES (Id, Name) ON DUPLICATE KEY UPDATE Name = VALUES(Name);
    SET ResultCode = 0, ResultCodeClass = NULL;
END //

-- Deleting an absent row reports DbResults.RequestedObjectIsAbsent (0x80000001).
CREATE OR REPLACE PROCEDURE Styx_LogSeverity_Delete(IN Id INT, OUT ResultCode INT, OUT ResultCodeClass CHAR(36))
BEGIN
    DELETE FROM Styx_LogSeverities WHERE Styx_LogSeverities.Id = Id;
    IF ROW_COUNT() = 0 THEN
        SET ResultCode = -2147483647, ResultCodeClass = 'B53568FA-AC5B-4FAA-892E-6E5A48F767F2';
    ELSE
        SET ResultCode = 0, ResultCodeClass = NULL;
    END IF;
END //

CREATE OR REPLACE PROCEDURE Styx_LogCategory_GetCategories(OUT ResultCode INT, OUT ResultCodeClass CHAR(36))
BEGIN
    SELECT Id, Name FROM Styx_LogCategories ORDER BY Id;
    SET ResultCode = 0, ResultCodeClass = NULL;
END //

CREATE OR REPLACE PROCEDURE Styx_LogCategory_UpdateCategory(IN Id INT, IN Name VARCHAR(64), OUT ResultCode INT, OUT ResultCodeClass CHAR(36))
BEGIN
    INSERT INTO Styx_LogCategories (Id, Name) VALUES (Id, Name) ON DUPLICATE KEY UPDATE Name = VALUES(Name);
    SET ResultCode = 0, ResultCodeClass = NULL;
END //

CREATE OR REPLACE PROCEDURE Styx_LogCategory_Delete(IN Id INT, OUT ResultCode INT, OUT ResultCodeClass CHAR(36))
BEGIN
    DELETE FROM Styx_LogCategories WHERE Styx_LogCategories.Id = Id;
    IF ROW_COUNT() = 0 THEN
        SET ResultCode = -2147483647, ResultCodeClass = 'B53568FA-AC5B-4FAA-892E-6E5A48F767F2';
    ELSE
        SET ResultCode = 0, ResultCodeClass = NULL;
    END IF;
END //

DELIMITER ;
