SELECT count(*) FROM databases, andromeda_settings WHERE databases.name = 'Andromeda' AND andromeda_settings.name = 'BackupPath'
