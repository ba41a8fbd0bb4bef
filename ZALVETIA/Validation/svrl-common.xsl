<?xml version="1.0" encoding="UTF-8"?>
<!-- Shared by EN16931-UBL-validation.xslt and HR-CIUS.xsl: one svrl:failed-assert per broken rule,
     located at the XPath of the context node. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:svrl="http://purl.oclc.org/dsdl/svrl">

  <xsl:template name="assert">
    <xsl:param name="ok"/>
    <xsl:param name="id"/>
    <xsl:param name="flag" select="'fatal'"/>
    <xsl:param name="text"/>
    <xsl:if test="not($ok)">
      <svrl:failed-assert id="{$id}" flag="{$flag}">
        <xsl:attribute name="location">
          <xsl:for-each select="ancestor-or-self::*">
            <xsl:value-of select="concat('/Q{', namespace-uri(), '}', local-name(), '[',
              count(preceding-sibling::*[local-name() = local-name(current()) and namespace-uri() = namespace-uri(current())]) + 1, ']')"/>
          </xsl:for-each>
        </xsl:attribute>
        <svrl:text>[<xsl:value-of select="$id"/>]-<xsl:value-of select="$text"/></svrl:text>
      </svrl:failed-assert>
    </xsl:if>
  </xsl:template>

</xsl:stylesheet>
