-- Test data for a fresh epb database (run once as a plain batch by EpbwsFixture; ids follow insert order).
-- ClientsId 1 active   ClientGuid 11111111-1111-1111-1111-111111111111 ("Acme Clinic", AdminsId 7)
-- ClientsId 2 inactive ClientGuid 22222222-2222-2222-2222-222222222222
-- MachinesId 1 aaaaaaaa-0000-0000-0000-000000000001, UsersId 1 Ann Lee (Nursing, Front Desk, group Staff)
-- MachinesId 2 aaaaaaaa-0000-0000-0000-000000000002, UsersId 2 Bob Ray (Security, Lobby, group Staff)
-- ButtonsId 1 Medical (title "Medical Emergency", hot key F1+Ctrl, icon 1.png): both users; received by machine 2 only;
--   SMS to +15550000001 and +15550000002, email to guard@client.example
-- ButtonsId 2 Security (title "Security Threat", F2+Ctrl, icon 2.png): both users; no receivers, no SMS, no email
INSERT INTO Clients (ClientGuid, ClientName, AdminsId, Active) VALUES ('11111111-1111-1111-1111-111111111111', 'Acme Clinic', 7, 1),
  ('22222222-2222-2222-2222-222222222222', 'Closed Clinic', 8, 0);
INSERT INTO UserGroups (ClientsId, GroupName) VALUES (1, 'Staff');
INSERT INTO Machines (ClientsId, MachineGuid, MachineName) VALUES (1, 'aaaaaaaa-0000-0000-0000-000000000001', 'FRONTDESK-PC'),
  (1, 'aaaaaaaa-0000-0000-0000-000000000002', 'LOBBY-PC');
INSERT INTO Users (ClientsId, MachinesId, UserGroupsId, UserFirstName, UserLastName, UserDepartment, UserLocation, UserTelephone, UserEmail)
VALUES (1, 1, 1, 'Ann', 'Lee', 'Nursing', 'Front Desk', '555-0101', 'ann.lee@client.example'),
  (1, 2, 1, 'Bob', 'Ray', 'Security', 'Lobby', '555-0102', 'bob.ray@client.example');
INSERT INTO Buttons (ClientsId, ButtonName, ButtonTitle, ButtonMessage, Severity, IconIndex, HotKeyCode, HotKeyModifier)
VALUES (1, 'Medical', 'Medical Emergency', 'Medical help needed', 'High', '1.png', 'F1', 'Ctrl'),
  (1, 'Security', 'Security Threat', 'Security needed', 'Critical', '2.png', 'F2', 'Ctrl');
INSERT INTO UserButtons (UsersId, ButtonsId) VALUES (1, 1), (1, 2), (2, 1), (2, 2);
INSERT INTO ButtonReceivers (ButtonsId, MachinesId) VALUES (1, 2);
INSERT INTO ButtonSMS (ButtonsId, ToSMS) VALUES (1, '+15550000001'), (1, '+15550000002');
INSERT INTO ButtonEmails (ButtonsId, ToEmail) VALUES (1, 'guard@client.example');
