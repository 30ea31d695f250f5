<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the report XML of TenderWriter.Write into a page; TenderWriter.Transform puts the
     contents of bi.css into the style element. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" indent="yes" encoding="utf-8"/>

  <xsl:template match="/tender">
    <html>
      <head>
        <meta http-equiv="Content-Type" content="text/html; charset=utf-8"/>
        <title>Report <xsl:value-of select="bicode"/></title>
        <style type="text/css">bi.css</style>
      </head>
      <body>
        <h1><xsl:value-of select="bicode"/>&#160;<xsl:value-of select="title"/></h1>
        <table>
          <tr><th>Created</th><td><xsl:value-of select="@datetime"/>&#160;</td></tr>
          <tr><th>Target folder</th><td><xsl:value-of select="userfriendlytargetdirectory"/>&#160;</td></tr>
          <tr><th>Source</th><td><xsl:value-of select="sourcearchivename"/><xsl:value-of select="sourcefoldername"/>&#160;</td></tr>
        </table>
        <xsl:apply-templates select="offers/offer"/>
        <xsl:apply-templates select="additional/documents"/>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="offer">
    <h2><xsl:value-of select="name"/></h2>
    <xsl:apply-templates select="documents"/>
  </xsl:template>

  <xsl:template match="documents">
    <p class="progress">Progress: <xsl:value-of select="@progress"/> %</p>
    <table>
      <tr><th>Document</th><th>Encryption</th><th>Signature</th></tr>
      <xsl:for-each select="document">
        <tr>
          <td><a href="{fullname}"><xsl:value-of select="name"/></a></td>
          <td><xsl:value-of select="encryptedstate"/></td>
          <td><xsl:value-of select="signedstate"/></td>
        </tr>
      </xsl:for-each>
    </table>
  </xsl:template>
</xsl:stylesheet>
