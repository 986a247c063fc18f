PRAGMA user_version = 1;
UPDATE Configuration SET Value = '1.24' WHERE Key = 'Database.Version.Version';
