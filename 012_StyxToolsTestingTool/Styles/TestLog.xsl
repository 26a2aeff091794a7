<?xml version="1.0" encoding="utf-8"?>
<!-- Renders the report that TestingTool.exe writes with /output as an HTML page. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes" />

  <xsl:template match="/log">
    <html>
      <head>
        <title>Test results: <xsl:value-of select="summary/assembly" /></title>
        <link rel="stylesheet" type="text/css" href="Styles/TestLog.css" />
      </head>
      <body>
        <h1>Test results</h1>
        <table>
          <tr><th>Assembly</th><td><xsl:value-of select="summary/assembly" /></td></tr>
          <tr><th>Result</th><td><xsl:call-template name="result"><xsl:with-param name="value" select="summary/result" /></xsl:call-template></td></tr>
          <tr><th>Start</th><td><xsl:value-of select="summary/starttime" /></td></tr>
          <tr><th>End</th><td><xsl:value-of select="summary/endtime" /></td></tr>
          <tr><th>Duration</th><td><xsl:value-of select="summary/duration" /></td></tr>
          <tr><th>Tests</th><td><xsl:value-of select="summary/total" /> total, <xsl:value-of select="summary/failed" /> failed, <xsl:value-of select="summary/skipped" /> skipped</td></tr>
        </table>
        <xsl:apply-templates select="packet" />
      </body>
    </html>
  </xsl:template>

  <xsl:template match="packet">
    <h2><xsl:value-of select="summary/name" /></h2>
    <p><xsl:value-of select="summary/description" /></p>
    <p>
      <xsl:call-template name="result"><xsl:with-param name="value" select="summary/result" /></xsl:call-template>:
      <xsl:value-of select="summary/total" /> total, <xsl:value-of select="summary/failed" /> failed,
      <xsl:value-of select="summary/skipped" /> skipped; <xsl:value-of select="summary/starttime" /> to
      <xsl:value-of select="summary/endtime" /> (<xsl:value-of select="summary/duration" />)
    </p>
    <table>
      <tr><th>Test</th><th>Result</th><th>Start</th><th>Duration</th><th>Details</th></tr>
      <xsl:apply-templates select="test" />
    </table>
  </xsl:template>

  <xsl:template match="test">
    <tr>
      <td><xsl:value-of select="summary/name" /><br /><xsl:value-of select="summary/description" /></td>
      <td><xsl:call-template name="result"><xsl:with-param name="value" select="summary/result" /></xsl:call-template></td>
      <td><xsl:value-of select="summary/starttime" /></td>
      <td><xsl:value-of select="summary/duration" /></td>
      <td class="detailes"><xsl:apply-templates select="detailes" /></td>
    </tr>
  </xsl:template>

  <xsl:template match="detailes">
    <xsl:value-of select="message" />
    <xsl:for-each select="assert">
      <xsl:value-of select="assertion" />: <xsl:value-of select="message" />
      <xsl:for-each select="objects/object">
        <br /><xsl:value-of select="@name" /> (<xsl:value-of select="@type" />) = <xsl:value-of select="@value" />
      </xsl:for-each>
      <br /><xsl:value-of select="source" />
    </xsl:for-each>
    <xsl:for-each select="exception">
      <xsl:value-of select="type" />: <xsl:value-of select="message" />
      <br /><xsl:value-of select="stacktrace" />
    </xsl:for-each>
  </xsl:template>

  <xsl:template name="result">
    <xsl:param name="value" />
    <span class="{$value}">
      <xsl:choose>
        <xsl:when test="$value = 'succeeded'"><img src="Styles/Symbol-Check.png" alt="" /></xsl:when>
        <xsl:when test="$value = 'failed'"><img src="Styles/Symbol-Error.png" alt="" /></xsl:when>
        <xsl:otherwise><img src="Styles/Symbol-Help.png" alt="" /></xsl:otherwise>
      </xsl:choose>
      <xsl:text> </xsl:text><xsl:value-of select="$value" />
    </span>
  </xsl:template>
</xsl:stylesheet>
