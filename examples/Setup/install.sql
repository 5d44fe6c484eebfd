-- Install script, in the stand-in SQL Server's SQLite SQL; ParseAndRunScript replaces the paths.
INSERT OR REPLACE INTO databases SELECT 'Andromeda', 0, copy_file(NULL, '<PathDataBase>Andromeda.mdf'), copy_file(NULL, '<PathLog>Andromeda_Log.ldf');
CREATE TABLE IF NOT EXISTS andromeda_settings(name TEXT PRIMARY KEY, value TEXT);
INSERT OR REPLACE INTO andromeda_settings VALUES ('BackupPath', '<PathBackup>');
