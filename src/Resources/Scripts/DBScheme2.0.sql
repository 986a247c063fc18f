PRAGMA user_version = 2;
UPDATE Configuration SET Value = '2.0' WHERE Key = 'Database.Version.Version';
