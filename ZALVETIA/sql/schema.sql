-- The host application's tables that ZALVETIA reads and writes, in their plainest working form.
-- Column names are exactly as the code names them.

-- HZZOWebServisFin: specification recap, its errors (linked by BT10) and capitation.
CREATE TABLE IF NOT EXISTS hzzo_fin_spec (
  Amount1 DECIMAL(15,2), BT10 VARCHAR(100), BT23 VARCHAR(100), DateReceived VARCHAR(40), DocumentDate VARCHAR(40),
  GrossAmount2 DECIMAL(15,2), GrossAmount3 DECIMAL(15,2), GrossAmount4 DECIMAL(15,2), GrossAmount5 DECIMAL(15,2),
  GrossAmountAll DECIMAL(15,2), InvoiceType INT,
  NetAmount2 DECIMAL(15,2), NetAmount3 DECIMAL(15,2), NetAmount4 DECIMAL(15,2), NetAmount5 DECIMAL(15,2),
  Status VARCHAR(50), UnitCode VARCHAR(50),
  VatAmount2 DECIMAL(15,2), VatAmount3 DECIMAL(15,2), VatAmount4 DECIMAL(15,2), VatAmount5 DECIMAL(15,2),
  VatRate2 DECIMAL(7,2), VatRate3 DECIMAL(7,2), VatRate4 DECIMAL(7,2), VatRate5 DECIMAL(7,2)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS hzzo_fin_spec_error (
  idp INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  BT10 VARCHAR(100), ErrorMessage TEXT, ErrorMessageCode VARCHAR(50), ErrorType VARCHAR(50)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS hzzo_fin_cap (
  Amount DECIMAL(15,2), BT10 VARCHAR(100), BT23 VARCHAR(100), BT72 VARCHAR(100),
  CalculationDateFrom VARCHAR(40), CalculationDateTo VARCHAR(40), CalculationTypeCode VARCHAR(50), ControlDate VARCHAR(40),
  MedicalActivityCode VARCHAR(50), Month_ INT, UnitCode VARCHAR(50), Year_ INT
) DEFAULT CHARSET=utf8mb4;

-- HZZOWebServisFin4: one table for both operations' column lists.
CREATE TABLE IF NOT EXISTS hzzofin2 (
  BT10 VARCHAR(100), UnitCode VARCHAR(50), DocumentDate VARCHAR(40), DateReceived VARCHAR(40), BT23 VARCHAR(100),
  BT72 VARCHAR(100), InvoiceType INT, Status VARCHAR(50),
  Amount1 DECIMAL(15,2), GrossAmount2 DECIMAL(15,2), GrossAmount3 DECIMAL(15,2), GrossAmount4 DECIMAL(15,2),
  GrossAmount5 DECIMAL(15,2), GrossAmountAll DECIMAL(15,2),
  NetAmount2 DECIMAL(15,2), NetAmount3 DECIMAL(15,2), NetAmount4 DECIMAL(15,2), NetAmount5 DECIMAL(15,2),
  VatAmount2 DECIMAL(15,2), VatAmount3 DECIMAL(15,2), VatAmount4 DECIMAL(15,2), VatAmount5 DECIMAL(15,2),
  VatRate2 DECIMAL(7,2), VatRate3 DECIMAL(7,2), VatRate4 DECIMAL(7,2), VatRate5 DECIMAL(7,2),
  BT1 VARCHAR(100), InvoicePairingStatus VARCHAR(50), Errors TEXT, InvoiceAttachments TEXT,
  BT2 VARCHAR(40), TaxInclusiveAmount DECIMAL(15,2), ArchiveStatus VARCHAR(50), ArchiveDocumentType VARCHAR(50),
  SpecificationStatus VARCHAR(50)
) DEFAULT CHARSET=utf8mb4;

-- HzzoPrilozi.Pripremi: processed specifications waiting to be fetched over SFTP.
CREATE TABLE IF NOT EXISTS specifikacija (
  idp INT NOT NULL PRIMARY KEY,
  naziv_datoteke VARCHAR(250) NOT NULL, naziv_datoteke_path VARCHAR(250) NOT NULL, naziv_datoteke_pdf_path TEXT,
  sha256 CHAR(64), velicina BIGINT, obrada_specifikacije TINYINT NOT NULL DEFAULT 0, preuzeto TINYINT
) DEFAULT CHARSET=utf8mb4;

-- HzzoPrilozi.Provjeri: invoice headers, invoice items and invoice attachments (dates as Clarion day numbers).
CREATE TABLE IF NOT EXISTS ira (
  jir VARCHAR(40), oznaka VARCHAR(20), brojracuna INT, godina INT, broj VARCHAR(40), fis_pproces VARCHAR(40),
  neoporezivo DECIMAL(15,2), osnovica_5 DECIMAL(15,2), porez_5 DECIMAL(15,2), osnovica13 DECIMAL(15,2), porez13 DECIMAL(15,2),
  poreznaosnovicap DECIMAL(15,2), porezpod DECIMAL(15,2), ukupno DECIMAL(15,2),
  sifrapartnera INT, poreznibroj VARCHAR(20), iznos DECIMAL(15,2), porez DECIMAL(15,2),
  nadnevak INT, nadnevakisporuke INT, hzzo_broj_racuna_ozo VARCHAR(40)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS fakture (
  knjiga VARCHAR(20), brojracuna INT, godina INT, artikl VARCHAR(20), kolicina DECIMAL(15,3),
  iznos DECIMAL(15,2), porez DECIMAL(15,2), ukupno DECIMAL(15,2), neoporezivo DECIMAL(15,2),
  pdv_kategorija VARCHAR(10), pdv_stopa VARCHAR(10), pdv_oslobodjenje VARCHAR(100), kod_kpd VARCHAR(20), kod_iso VARCHAR(20),
  partner INT, jmj VARCHAR(10), cijena DECIMAL(15,2), cijenabp DECIMAL(15,2), iznosbp DECIMAL(15,2), mpc DECIMAL(15,2),
  porezposto DECIMAL(7,2)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS irapdf (
  oznaka VARCHAR(20), brojracuna INT, pdffile VARCHAR(250)
) DEFAULT CHARSET=utf8mb4;
