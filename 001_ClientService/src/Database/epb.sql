-- Schema of ClientService's databases: the epb tables and procedures (connectionString) and the
-- SQL message queue (connectionStringSQLMessaging, tables MQ*). T-SQL kept to the subset that the
-- SQL Server stand-in also runs: batches split by GO, values as parameters.

CREATE TABLE Clients (ClientsId INT IDENTITY(1,1) PRIMARY KEY, ClientGuid NVARCHAR(50) NOT NULL, ClientName NVARCHAR(100) NULL, AdminsId INT NULL, Active BIT NOT NULL DEFAULT 1)
GO
CREATE TABLE UserGroups (UserGroupsId INT IDENTITY(1,1) PRIMARY KEY, ClientsId INT NOT NULL, GroupName NVARCHAR(100) NULL)
GO
CREATE TABLE Machines (MachinesId INT IDENTITY(1,1) PRIMARY KEY, ClientsId INT NOT NULL, MachineGuid NVARCHAR(50) NOT NULL, MachineName NVARCHAR(100) NULL)
GO
CREATE TABLE Users (UsersId INT IDENTITY(1,1) PRIMARY KEY, ClientsId INT NOT NULL, MachinesId INT NULL, UserGroupsId INT NULL, UserFirstName NVARCHAR(50) NULL, UserLastName NVARCHAR(50) NULL, UserDepartment NVARCHAR(100) NULL, UserLocation NVARCHAR(100) NULL, UserTelephone NVARCHAR(50) NULL, UserEmail NVARCHAR(200) NULL)
GO
CREATE TABLE Buttons (ButtonsId INT IDENTITY(1,1) PRIMARY KEY, ClientsId INT NOT NULL, ButtonName NVARCHAR(100) NULL, ButtonTitle NVARCHAR(100) NULL, ButtonMessage NVARCHAR(500) NULL, Severity NVARCHAR(50) NULL, IconIndex NVARCHAR(50) NULL, HotKeyCode NVARCHAR(20) NULL, HotKeyModifier NVARCHAR(20) NULL)
GO
CREATE TABLE UserButtons (UserButtonsId INT IDENTITY(1,1) PRIMARY KEY, UsersId INT NOT NULL, ButtonsId INT NOT NULL)
GO
CREATE TABLE ButtonReceivers (ButtonReceiversId INT IDENTITY(1,1) PRIMARY KEY, ButtonsId INT NOT NULL, MachinesId INT NOT NULL)
GO
CREATE TABLE ButtonSMS (ButtonSMSId INT IDENTITY(1,1) PRIMARY KEY, ButtonsId INT NOT NULL, ToSMS NVARCHAR(50) NOT NULL)
GO
CREATE TABLE ButtonEmails (ButtonEmailsId INT IDENTITY(1,1) PRIMARY KEY, ButtonsId INT NOT NULL, ToEmail NVARCHAR(200) NOT NULL)
GO
CREATE TABLE Events (EventsId INT IDENTITY(1,1) PRIMARY KEY, ClientsId INT NOT NULL, AdminsId INT NULL, Description NVARCHAR(MAX) NULL, CreatedOn DATETIME NULL, UserName NVARCHAR(100) NULL, Department NVARCHAR(100) NULL, UserGroup NVARCHAR(100) NULL, Button NVARCHAR(100) NULL)
GO
CREATE TABLE ConfirmEvents (ConfirmEventsId INT IDENTITY(1,1) PRIMARY KEY, ClientsId INT NOT NULL, AdminsId INT NULL, EventsId INT NOT NULL, Description NVARCHAR(MAX) NULL, CreatedOn DATETIME NULL, UserName NVARCHAR(100) NULL, Department NVARCHAR(100) NULL, UserGroup NVARCHAR(100) NULL, Button NVARCHAR(100) NULL)
GO
CREATE TABLE ErrorLog (ErrorLogId INT IDENTITY(1,1) PRIMARY KEY, AppName NVARCHAR(60) NULL, ClientsId NVARCHAR(50) NULL, UserIdName NVARCHAR(50) NULL, Category NVARCHAR(50) NULL, MessageIntro NVARCHAR(500) NULL, MessageDetails NVARCHAR(MAX) NULL)
GO
CREATE TABLE ActivityLog (ActivityLogId INT IDENTITY(1,1) PRIMARY KEY, AppName NVARCHAR(60) NULL, UserIdName NVARCHAR(50) NULL, Category NVARCHAR(50) NULL, MessageDetails NVARCHAR(MAX) NULL)
GO

-- Procedures the first commit calls

CREATE PROCEDURE uspTestClient @clientguid NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT ClientsId, Active FROM Clients WHERE ClientGuid = @clientguid;
END
GO
CREATE PROCEDURE GetClientIdByClientGuid @clientguid NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT ClientsId FROM Clients WHERE ClientGuid = @clientguid;
END
GO
-- The client's events, latest first (ConfirmLogEvent confirms the first row).
CREATE PROCEDURE GetEventConfirmId @clientsid NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT EventsId FROM Events WHERE ClientsId = CAST(@clientsid AS INT) ORDER BY EventsId DESC;
END
GO
CREATE PROCEDURE GetSingleUser @usersid BIGINT, @buttonsid BIGINT
AS
BEGIN
    SET NOCOUNT ON;
    SELECT u.UserFirstName, u.UserLastName, c.ClientsId, c.AdminsId, c.ClientName, m.MachineName, b.ButtonName, b.Severity,
           u.UserDepartment AS Department, g.GroupName AS UserGroup
    FROM Users u
    INNER JOIN Clients c ON c.ClientsId = u.ClientsId
    INNER JOIN Buttons b ON b.ClientsId = u.ClientsId
    LEFT JOIN Machines m ON m.MachinesId = u.MachinesId
    LEFT JOIN UserGroups g ON g.UserGroupsId = u.UserGroupsId
    WHERE u.UsersId = @usersid AND b.ButtonsId = @buttonsid;
END
GO
CREATE PROCEDURE GetButtonSMS @clientguid VARCHAR(50), @usersid BIGINT, @buttonsid BIGINT
AS
BEGIN
    SET NOCOUNT ON;
    SELECT u.UserFirstName, u.UserLastName, u.UserDepartment, u.UserLocation, u.UserEmail, u.UserTelephone,
           b.ButtonName, b.ButtonTitle, b.ButtonMessage, b.Severity, s.ToSMS
    FROM Buttons b
    INNER JOIN Clients c ON c.ClientsId = b.ClientsId
    INNER JOIN Users u ON u.ClientsId = c.ClientsId
    INNER JOIN ButtonSMS s ON s.ButtonsId = b.ButtonsId
    WHERE c.ClientGuid = @clientguid AND u.UsersId = @usersid AND b.ButtonsId = @buttonsid
    ORDER BY s.ButtonSMSId;
END
GO
CREATE PROCEDURE GetButtonEmails @clientguid VARCHAR(50), @usersid BIGINT, @buttonsid BIGINT
AS
BEGIN
    SET NOCOUNT ON;
    SELECT u.UserFirstName, u.UserLastName, u.UserDepartment, u.UserLocation, u.UserEmail, u.UserTelephone,
           b.ButtonName, b.ButtonTitle, b.ButtonMessage, b.Severity, e.ToEmail
    FROM Buttons b
    INNER JOIN Clients c ON c.ClientsId = b.ClientsId
    INNER JOIN Users u ON u.ClientsId = c.ClientsId
    INNER JOIN ButtonEmails e ON e.ButtonsId = b.ButtonsId
    WHERE c.ClientGuid = @clientguid AND u.UsersId = @usersid AND b.ButtonsId = @buttonsid
    ORDER BY e.ButtonEmailsId;
END
GO
CREATE PROCEDURE ApplicationEventLog @clientsid INT, @adminid INT, @desc NVARCHAR(MAX), @createdon DATETIME, @user NVARCHAR(100),
    @Department NVARCHAR(100), @UserGroup NVARCHAR(100), @Button NVARCHAR(100)
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO Events (ClientsId, AdminsId, Description, CreatedOn, UserName, Department, UserGroup, Button)
    VALUES (@clientsid, @adminid, @desc, @createdon, @user, @Department, @UserGroup, @Button);
END
GO
CREATE PROCEDURE ApplicationConfirmEventLog @clientsid INT, @adminid INT, @eventid INT, @desc NVARCHAR(MAX), @createdon DATETIME,
    @user NVARCHAR(100), @Department NVARCHAR(100), @UserGroup NVARCHAR(100), @Button NVARCHAR(100)
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO ConfirmEvents (ClientsId, AdminsId, EventsId, Description, CreatedOn, UserName, Department, UserGroup, Button)
    VALUES (@clientsid, @adminid, @eventid, @desc, @createdon, @user, @Department, @UserGroup, @Button);
END
GO
CREATE PROCEDURE ApplicationErrorLog @AppName NVARCHAR(60), @ClientsId NVARCHAR(50), @UserIdName NVARCHAR(50), @Category NVARCHAR(50),
    @MessageIntro NVARCHAR(500), @MessageDetails NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO ErrorLog (AppName, ClientsId, UserIdName, Category, MessageIntro, MessageDetails)
    VALUES (@AppName, @ClientsId, @UserIdName, @Category, @MessageIntro, @MessageDetails);
END
GO
CREATE PROCEDURE ApplicationActivityLog @AppName NVARCHAR(60), @UserIdName NVARCHAR(50), @Category NVARCHAR(50), @MessageDetails NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO ActivityLog (AppName, UserIdName, Category, MessageDetails)
    VALUES (@AppName, @UserIdName, @Category, @MessageDetails);
END
GO

-- Procedures of the epbws service class

-- Two result sets: the machine's user, then the buttons that user may press.
CREATE PROCEDURE GetUserInfo @clientguid NVARCHAR(50), @machineguid NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT u.UsersId, u.UserFirstName, u.UserLastName, u.UserDepartment, u.UserLocation, u.UserTelephone, u.UserEmail, g.GroupName
    FROM Users u
    INNER JOIN Machines m ON m.MachinesId = u.MachinesId
    INNER JOIN Clients c ON c.ClientsId = m.ClientsId
    LEFT JOIN UserGroups g ON g.UserGroupsId = u.UserGroupsId
    WHERE c.ClientGuid = @clientguid AND m.MachineGuid = @machineguid;
    SELECT b.ButtonsId, b.ButtonTitle, b.IconIndex, b.HotKeyCode, b.HotKeyModifier, b.Severity
    FROM UserButtons ub
    INNER JOIN Buttons b ON b.ButtonsId = ub.ButtonsId
    INNER JOIN Users u ON u.UsersId = ub.UsersId
    INNER JOIN Machines m ON m.MachinesId = u.MachinesId
    INNER JOIN Clients c ON c.ClientsId = m.ClientsId
    WHERE c.ClientGuid = @clientguid AND m.MachineGuid = @machineguid
    ORDER BY b.ButtonsId;
END
GO
-- Registers the machine and its user for the client when they are new, then stores the profile.
CREATE PROCEDURE SetUserInfo @clientguid NVARCHAR(50), @machineguid NVARCHAR(50), @firstname NVARCHAR(50), @lastname NVARCHAR(50),
    @department NVARCHAR(100), @location NVARCHAR(100), @telephone NVARCHAR(50), @email NVARCHAR(200)
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO Machines (ClientsId, MachineGuid, MachineName)
    SELECT c.ClientsId, @machineguid, @machineguid FROM Clients c
    WHERE c.ClientGuid = @clientguid AND NOT EXISTS (SELECT m.MachinesId FROM Machines m WHERE m.MachineGuid = @machineguid);
    INSERT INTO Users (ClientsId, MachinesId)
    SELECT m.ClientsId, m.MachinesId FROM Machines m
    WHERE m.MachineGuid = @machineguid AND NOT EXISTS (SELECT u.UsersId FROM Users u WHERE u.MachinesId = m.MachinesId);
    UPDATE Users SET UserFirstName = @firstname, UserLastName = @lastname, UserDepartment = @department, UserLocation = @location,
        UserTelephone = @telephone, UserEmail = @email
    WHERE MachinesId IN (SELECT m.MachinesId FROM Machines m INNER JOIN Clients c ON c.ClientsId = m.ClientsId
                         WHERE m.MachineGuid = @machineguid AND c.ClientGuid = @clientguid);
END
GO
-- Removes the machine's registration: its user with the user's buttons, its receiver entries, the machine.
CREATE PROCEDURE RemUserInfo @machineguid NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM UserButtons WHERE UsersId IN (SELECT u.UsersId FROM Users u INNER JOIN Machines m ON m.MachinesId = u.MachinesId WHERE m.MachineGuid = @machineguid);
    DELETE FROM Users WHERE MachinesId IN (SELECT m.MachinesId FROM Machines m WHERE m.MachineGuid = @machineguid);
    DELETE FROM ButtonReceivers WHERE MachinesId IN (SELECT m.MachinesId FROM Machines m WHERE m.MachineGuid = @machineguid);
    DELETE FROM Machines WHERE MachineGuid = @machineguid;
END
GO
CREATE PROCEDURE GetMachineReceivers @clientguid NVARCHAR(50), @buttonsid INT
AS
BEGIN
    SET NOCOUNT ON;
    SELECT m.MachineGuid
    FROM ButtonReceivers r
    INNER JOIN Machines m ON m.MachinesId = r.MachinesId
    INNER JOIN Clients c ON c.ClientsId = m.ClientsId
    WHERE c.ClientGuid = @clientguid AND r.ButtonsId = @buttonsid
    ORDER BY m.MachinesId;
END
GO

-- The SQL message queue (messaging database). A subscription is named by its machine key and
-- belongs to a client key; a message of a client is copied to each subscription of that client.

CREATE TABLE MQTopics (TopicsId INT IDENTITY(1,1) PRIMARY KEY, TopicName NVARCHAR(200) NOT NULL)
GO
CREATE TABLE MQSubscriptions (SubscriptionsId INT IDENTITY(1,1) PRIMARY KEY, ClientKey NVARCHAR(50) NOT NULL, MachineKey NVARCHAR(200) NOT NULL)
GO
CREATE TABLE MQMessageSettings (MessageSettingsId INT IDENTITY(1,1) PRIMARY KEY, ClientKey NVARCHAR(50) NOT NULL, MachineKey NVARCHAR(200) NOT NULL, MessageClient NVARCHAR(MAX) NULL)
GO
CREATE TABLE MQMessages (MessagesId INT IDENTITY(1,1) PRIMARY KEY, MessageGuid NVARCHAR(50) NOT NULL, ClientKey NVARCHAR(50) NOT NULL, MachineKey NVARCHAR(200) NULL,
    Active INT NULL, Delivered INT NULL, IsRead INT NULL, Source INT NULL, MessageText NVARCHAR(MAX) NULL, ThreadID INT NULL, AzureMessageID NVARCHAR(100) NULL,
    AzureSessionID NVARCHAR(100) NULL, ReplyTokey NVARCHAR(100) NULL, MessageType NVARCHAR(100) NULL, Label NVARCHAR(100) NULL, CreatedOn DATETIME NULL)
GO
CREATE TABLE MQSubscriptionMessages (SubscriptionMessagesId INT IDENTITY(1,1) PRIMARY KEY, SubscriptionsId INT NOT NULL, MessagesId INT NOT NULL, Completed BIT NOT NULL DEFAULT 0)
GO
CREATE PROCEDURE MQTopicCount @topic NVARCHAR(200)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT COUNT(TopicsId) AS TopicCount FROM MQTopics WHERE TopicName = @topic;
END
GO
CREATE PROCEDURE MQCreateTopic @topic NVARCHAR(200)
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO MQTopics (TopicName) VALUES (@topic);
END
GO
CREATE PROCEDURE MQSubscriptionCount @clientkey NVARCHAR(50), @machinekey NVARCHAR(200)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT COUNT(SubscriptionsId) AS SubscriptionCount FROM MQSubscriptions WHERE ClientKey = @clientkey AND MachineKey = @machinekey;
END
GO
CREATE PROCEDURE MQCreateSubscription @clientkey NVARCHAR(50), @machinekey NVARCHAR(200)
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO MQSubscriptions (ClientKey, MachineKey) VALUES (@clientkey, @machinekey);
END
GO
CREATE PROCEDURE MQSetMessageSettings @clientkey NVARCHAR(50), @machinekey NVARCHAR(200), @messageclient NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM MQMessageSettings WHERE ClientKey = @clientkey AND MachineKey = @machinekey;
    INSERT INTO MQMessageSettings (ClientKey, MachineKey, MessageClient) VALUES (@clientkey, @machinekey, @messageclient);
END
GO
CREATE PROCEDURE MQGetMessageSettings @clientkey NVARCHAR(50), @machinekey NVARCHAR(200)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT MessageClient FROM MQMessageSettings WHERE ClientKey = @clientkey AND MachineKey = @machinekey;
END
GO
CREATE PROCEDURE MQGetMachineSubscriptions @machinekey NVARCHAR(200)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT MachineKey FROM MQSubscriptions WHERE MachineKey = @machinekey ORDER BY SubscriptionsId;
END
GO
-- Stores the message and puts a copy in each subscription of its client, the sender's own too.
CREATE PROCEDURE MQSetMessageDetails @messageguid NVARCHAR(50), @clientkey NVARCHAR(50), @machinekey NVARCHAR(200), @active INT, @delivered INT,
    @isread INT, @source INT, @messagetext NVARCHAR(MAX), @threadid INT, @azuremessageid NVARCHAR(100), @azuresessionid NVARCHAR(100),
    @replytokey NVARCHAR(100), @messagetype NVARCHAR(100), @label NVARCHAR(100), @createdon DATETIME
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO MQMessages (MessageGuid, ClientKey, MachineKey, Active, Delivered, IsRead, Source, MessageText, ThreadID, AzureMessageID,
        AzureSessionID, ReplyTokey, MessageType, Label, CreatedOn)
    VALUES (@messageguid, @clientkey, @machinekey, @active, @delivered, @isread, @source, @messagetext, @threadid, @azuremessageid,
        @azuresessionid, @replytokey, @messagetype, @label, @createdon);
    INSERT INTO MQSubscriptionMessages (SubscriptionsId, MessagesId, Completed)
    SELECT s.SubscriptionsId, m.MessagesId, 0 FROM MQMessages m INNER JOIN MQSubscriptions s ON s.ClientKey = m.ClientKey
    WHERE m.MessageGuid = @messageguid;
END
GO
CREATE PROCEDURE MQPendingCount @subscription NVARCHAR(200)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT COUNT(sm.SubscriptionMessagesId) AS MessageCount
    FROM MQSubscriptionMessages sm INNER JOIN MQSubscriptions s ON s.SubscriptionsId = sm.SubscriptionsId
    WHERE s.MachineKey = @subscription AND sm.Completed = 0;
END
GO
CREATE PROCEDURE MQGetSubscriptionMessages @subscription NVARCHAR(200)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT m.MessagesId, m.MessageText, m.MachineKey
    FROM MQSubscriptionMessages sm
    INNER JOIN MQSubscriptions s ON s.SubscriptionsId = sm.SubscriptionsId
    INNER JOIN MQMessages m ON m.MessagesId = sm.MessagesId
    WHERE s.MachineKey = @subscription AND sm.Completed = 0
    ORDER BY m.MessagesId;
END
GO
CREATE PROCEDURE MQCompleteMessage @subscription NVARCHAR(200), @messageid INT
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE MQSubscriptionMessages SET Completed = 1
    WHERE MessagesId = @messageid AND SubscriptionsId IN (SELECT s.SubscriptionsId FROM MQSubscriptions s WHERE s.MachineKey = @subscription);
END
GO
