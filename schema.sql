CREATE DATABASE IF NOT EXISTS calnoro_kot;
USE calnoro_kot;

CREATE TABLE IF NOT EXISTS user_printer (
    user_email VARCHAR(255) NOT NULL PRIMARY KEY,
    printer_network_ip VARCHAR(45),
    connection_status VARCHAR(20),
    last_updated DATETIME DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS restaurant_invoice_settings (
    settings_belongs_to VARCHAR(255) NOT NULL,
    printer_type VARCHAR(20)
);
