<?xml version="1.0" encoding="UTF-8"?>
<!-- A handful of the EN 16931 business rules for UBL invoices, as XSLT 1.0 writing SVRL. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:svrl="http://purl.oclc.org/dsdl/svrl"
                xmlns:ubl="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"
                xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
                xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"
                xmlns:ext="urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2">
  <xsl:include href="svrl-common.xsl"/>
  <xsl:output method="xml" indent="yes"/>

  <xsl:template match="/">
    <svrl:schematron-output title="EN16931 UBL">
      <xsl:apply-templates select="ubl:Invoice"/>
    </svrl:schematron-output>
  </xsl:template>

  <xsl:template match="ubl:Invoice">
    <svrl:fired-rule context="/ubl:Invoice"/>
    <xsl:call-template name="assert">
      <xsl:with-param name="ok" select="normalize-space(cbc:CustomizationID) != ''"/>
      <xsl:with-param name="id" select="'BR-01'"/>
      <xsl:with-param name="text" select="'An Invoice shall have a Specification identifier (BT-24).'"/>
    </xsl:call-template>
    <xsl:call-template name="assert">
      <xsl:with-param name="ok" select="normalize-space(cbc:ID) != ''"/>
      <xsl:with-param name="id" select="'BR-02'"/>
      <xsl:with-param name="text" select="'An Invoice shall have an Invoice number (BT-1).'"/>
    </xsl:call-template>
    <xsl:call-template name="assert">
      <xsl:with-param name="ok" select="normalize-space(cbc:IssueDate) != ''"/>
      <xsl:with-param name="id" select="'BR-03'"/>
      <xsl:with-param name="text" select="'An Invoice shall have an Invoice issue date (BT-2).'"/>
    </xsl:call-template>
    <xsl:call-template name="assert">
      <xsl:with-param name="ok" select="normalize-space(cbc:InvoiceTypeCode) != ''"/>
      <xsl:with-param name="id" select="'BR-04'"/>
      <xsl:with-param name="text" select="'An Invoice shall have an Invoice type code (BT-3).'"/>
    </xsl:call-template>
    <xsl:call-template name="assert">
      <xsl:with-param name="ok" select="normalize-space(cbc:DocumentCurrencyCode) != ''"/>
      <xsl:with-param name="id" select="'BR-05'"/>
      <xsl:with-param name="text" select="'An Invoice shall have an Invoice currency code (BT-5).'"/>
    </xsl:call-template>
    <xsl:call-template name="assert">
      <xsl:with-param name="ok" select="normalize-space(cac:AccountingSupplierParty/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName) != ''"/>
      <xsl:with-param name="id" select="'BR-06'"/>
      <xsl:with-param name="text" select="'An Invoice shall contain the Seller name (BT-27).'"/>
    </xsl:call-template>
    <xsl:call-template name="assert">
      <xsl:with-param name="ok" select="normalize-space(cac:AccountingCustomerParty/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName) != ''"/>
      <xsl:with-param name="id" select="'BR-07'"/>
      <xsl:with-param name="text" select="'An Invoice shall contain the Buyer name (BT-44).'"/>
    </xsl:call-template>
    <xsl:call-template name="assert">
      <xsl:with-param name="ok" select="boolean(cac:AccountingSupplierParty/cac:Party/cac:PostalAddress)"/>
      <xsl:with-param name="id" select="'BR-08'"/>
      <xsl:with-param name="text" select="'An Invoice shall contain the Seller postal address (BG-5).'"/>
    </xsl:call-template>
    <xsl:call-template name="assert">
      <xsl:with-param name="ok" select="boolean(cac:InvoiceLine)"/>
      <xsl:with-param name="id" select="'BR-16'"/>
      <xsl:with-param name="text" select="'An Invoice shall have at least one Invoice line (BG-25).'"/>
    </xsl:call-template>
    <xsl:call-template name="assert">
      <xsl:with-param name="ok" select="not(ext:UBLExtensions)"/>
      <xsl:with-param name="id" select="'UBL-CR-001'"/>
      <xsl:with-param name="flag" select="'warning'"/>
      <xsl:with-param name="text" select="'A UBL invoice should not include extensions.'"/>
    </xsl:call-template>
  </xsl:template>

</xsl:stylesheet>
