<?xml version="1.0" encoding="UTF-8"?>
<!-- Croatian specifics of the invoice (HR CIUS), as XSLT 1.0 writing SVRL. The rule ids are this
     project's own names. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:svrl="http://purl.oclc.org/dsdl/svrl"
                xmlns:ubl="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"
                xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
                xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">
  <xsl:include href="svrl-common.xsl"/>
  <xsl:output method="xml" indent="yes"/>

  <xsl:template match="/">
    <svrl:schematron-output title="HR-CIUS">
      <xsl:apply-templates select="ubl:Invoice"/>
    </svrl:schematron-output>
  </xsl:template>

  <xsl:template match="ubl:Invoice">
    <svrl:fired-rule context="/ubl:Invoice"/>
    <xsl:call-template name="assert">
      <xsl:with-param name="ok" select="contains(cbc:CustomizationID, 'urn:mfin.gov.hr:cius')"/>
      <xsl:with-param name="id" select="'HR-CIUS-SPECIFIKACIJA'"/>
      <xsl:with-param name="text" select="'Specification identifier (BT-24) shall name the Croatian CIUS.'"/>
    </xsl:call-template>
    <xsl:apply-templates select="cac:AccountingSupplierParty | cac:AccountingCustomerParty"/>
  </xsl:template>

  <xsl:template match="cac:AccountingSupplierParty | cac:AccountingCustomerParty">
    <xsl:variable name="vat" select="cac:Party/cac:PartyTaxScheme/cbc:CompanyID"/>
    <xsl:call-template name="assert">
      <xsl:with-param name="ok" select="string-length($vat) = 13 and starts-with($vat, 'HR') and translate(substring($vat, 3), '0123456789', '') = ''"/>
      <xsl:with-param name="id" select="concat('HR-OIB-', substring-after(local-name(), 'Accounting'))"/>
      <xsl:with-param name="text" select="'VAT identifier shall be HR followed by the 11-digit OIB.'"/>
    </xsl:call-template>
  </xsl:template>

</xsl:stylesheet>
