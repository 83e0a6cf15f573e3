-- Demo ERP database in MariaDB: stands in for the pharmacy's ERP database (the "hys" type, MySQL),
-- which the demo store's SQL templates in Cloud/data/stores.json write to.
-- Load as root: mysql -uroot < stubs/erp-demo.sql (drops and creates hysdemo).

-- The account PurchaseOrderProcessforhys connects with (getDefaultDBParam: 127.0.0.1:3306, root).
ALTER USER 'root'@'localhost' IDENTIFIED VIA unix_socket OR mysql_native_password USING PASSWORD('YOUR_DB_PASSWORD');
CREATE USER IF NOT EXISTS 'root'@'127.0.0.1' IDENTIFIED BY 'YOUR_DB_PASSWORD';
GRANT ALL PRIVILEGES ON *.* TO 'root'@'127.0.0.1' WITH GRANT OPTION;

DROP DATABASE IF EXISTS hysdemo;
CREATE DATABASE hysdemo DEFAULT CHARACTER SET utf8mb4;
USE hysdemo;

-- 门诊日结: hys finds its live database by this table (edate)
CREATE TABLE clinich (
  id INT AUTO_INCREMENT PRIMARY KEY,
  edate DATETIME NOT NULL
) ENGINE=InnoDB;
INSERT INTO clinich(edate) VALUES ('2026-01-05 18:00:00');

-- 药品资料
CREATE TABLE druginfo (
  drugcode VARCHAR(20) PRIMARY KEY,
  drugname VARCHAR(100) NOT NULL,
  spec VARCHAR(50),
  maker VARCHAR(100),
  unit VARCHAR(10),
  sortid VARCHAR(20)
) ENGINE=InnoDB;
INSERT INTO druginfo VALUES
  ('YP00001', '阿莫西林胶囊', '0.25g*24粒', '华北制药', '盒', '1'),
  ('YP00002', '布洛芬缓释胶囊', '0.3g*20粒', '中美史克', '盒', '1');

-- 药品价格
CREATE TABLE drugprice (
  drugcode VARCHAR(20) PRIMARY KEY,
  retailprice DECIMAL(12,2),
  memberprice DECIMAL(12,2),
  FOREIGN KEY (drugcode) REFERENCES druginfo(drugcode)
) ENGINE=InnoDB;
INSERT INTO drugprice VALUES ('YP00001', 12.50, 11.80), ('YP00002', 18.00, 16.50);

-- 采购计划
CREATE TABLE pchplan (
  billno VARCHAR(20) PRIMARY KEY,
  orderid INT NOT NULL,
  providercode VARCHAR(20),
  warehouse VARCHAR(50),
  ctime DATETIME
) ENGINE=InnoDB;
CREATE TABLE pchplanitem (
  id INT AUTO_INCREMENT PRIMARY KEY,
  billno VARCHAR(20) NOT NULL,
  drugcode VARCHAR(20) NOT NULL,
  qty DECIMAL(12,2),
  batchid VARCHAR(100),
  price DECIMAL(12,2)
) ENGINE=InnoDB;

-- 采购记录: one row a drug, for drugs the ERP knows
CREATE TABLE pchordtmp (
  billno VARCHAR(20) PRIMARY KEY,
  orderid INT NOT NULL,
  planbillno VARCHAR(20),
  ctime DATETIME
) ENGINE=InnoDB;
CREATE TABLE pchordtmpitem (
  id INT AUTO_INCREMENT PRIMARY KEY,
  billno VARCHAR(20) NOT NULL,
  drugcode VARCHAR(20) NOT NULL,
  qty DECIMAL(12,2),
  batchid VARCHAR(100),
  FOREIGN KEY (drugcode) REFERENCES druginfo(drugcode)
) ENGINE=InnoDB;

-- 收货
CREATE TABLE pchtrans (
  id INT AUTO_INCREMENT PRIMARY KEY,
  orderid INT NOT NULL,
  billno VARCHAR(20),
  ctime DATETIME
) ENGINE=InnoDB;
CREATE TABLE pchtransitem (
  id INT AUTO_INCREMENT PRIMARY KEY,
  orderid INT NOT NULL,
  drugcode VARCHAR(20) NOT NULL,
  qty DECIMAL(12,2),
  batchid VARCHAR(100)
) ENGINE=InnoDB;

-- 拒收
CREATE TABLE pchrejected (
  id INT AUTO_INCREMENT PRIMARY KEY,
  orderid INT NOT NULL,
  ctime DATETIME
) ENGINE=InnoDB;
CREATE TABLE pchrejecteditem (
  id INT AUTO_INCREMENT PRIMARY KEY,
  orderid INT NOT NULL,
  drugcode VARCHAR(20) NOT NULL,
  rejectqty DECIMAL(12,2)
) ENGINE=InnoDB;
