CREATE DATABASE IF NOT EXISTS autoprov;
CREATE USER IF NOT EXISTS 'autoprov'@'localhost' IDENTIFIED BY 'autoprov';
GRANT ALL ON autoprov.* TO 'autoprov'@'localhost';
USE autoprov;

CREATE TABLE IF NOT EXISTS contact_groups (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(100) NOT NULL);
CREATE TABLE IF NOT EXISTS contacts (id INT AUTO_INCREMENT PRIMARY KEY, group_id INT NOT NULL, name VARCHAR(100) NOT NULL, number VARCHAR(50) NOT NULL);

-- valid_until NULL: the scheme has no end date
CREATE TABLE IF NOT EXISTS xwcg_schemes (guid VARCHAR(40) PRIMARY KEY, description VARCHAR(200) NOT NULL DEFAULT '', valid_until DATE NULL);
CREATE TABLE IF NOT EXISTS ninja_keys_license_codes (license_key VARCHAR(50) PRIMARY KEY, scheme_guid VARCHAR(40) NOT NULL,
	is_active BOOL NOT NULL DEFAULT 1, license_date DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS ninja_keys_license_presale_codes LIKE ninja_keys_license_codes;
-- one row a licence slot of a key, licid '' while it is free
CREATE TABLE IF NOT EXISTS ninja_keys_license_computers (id INT AUTO_INCREMENT PRIMARY KEY, license_key VARCHAR(50) NOT NULL,
	licid VARCHAR(100) NOT NULL DEFAULT '', version_id VARCHAR(20), local_ip VARCHAR(20), windows_user VARCHAR(40));

CREATE TABLE IF NOT EXISTS ninja_license_log (id INT AUTO_INCREMENT PRIMARY KEY, created_at DATETIME NOT NULL, license_key VARCHAR(50),
	licid VARCHAR(100), version_id VARCHAR(20), phone_status VARCHAR(30), reason VARCHAR(30));
CREATE TABLE IF NOT EXISTS xwcg_log (id INT AUTO_INCREMENT PRIMARY KEY, created_at DATETIME NOT NULL, scheme_guid VARCHAR(40),
	param2 VARCHAR(100), licid VARCHAR(100), lcid VARCHAR(10), license_key VARCHAR(50), version_id VARCHAR(20), windows_user VARCHAR(40),
	local_ip VARCHAR(20), param9 VARCHAR(100), user_name VARCHAR(100), param11 VARCHAR(100), param12 VARCHAR(100), param13 VARCHAR(100),
	param14 VARCHAR(100), error_type VARCHAR(30), apr_params TEXT);
