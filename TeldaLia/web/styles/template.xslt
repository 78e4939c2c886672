<?xml version="1.0" encoding="utf-8"?>
<!-- A template's presentationxml to the page; getTemplateBody fills $$$title$$$ and $$$styles$$$. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" />
  <xsl:template match="/">
    <html><head><title>$$$title$$$</title>$$$styles$$$</head><body><xsl:value-of select="template/text" disable-output-escaping="yes" /></body></html>
  </xsl:template>
</xsl:stylesheet>
