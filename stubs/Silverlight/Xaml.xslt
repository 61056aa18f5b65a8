<?xml version="1.0"?>
<!-- Stand-in for the Silverlight SDK's generated part of a .xaml's class. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
  <xsl:output method="text"/>
  <xsl:variable name="class" select="substring-after(/*/@x:Class, '.')"/>
  <xsl:template name="type">
    <xsl:variable name="ns" select="substring-before(substring-after(namespace-uri(), 'clr-namespace:'), ';')"/>
    <xsl:value-of select="concat('global::', $ns, substring('System.Windows.Controls', 1, 23 * not($ns)), '.', local-name())"/>
  </xsl:template>
  <xsl:template match="/">
    <xsl:value-of select="concat('namespace ', substring-before(/*/@x:Class, '.'), ' { public partial class ', $class, ' {&#10;')"/>
    <xsl:for-each select="//*[@x:Name]">
      <xsl:value-of select="'internal '"/>
      <xsl:call-template name="type"/>
      <xsl:value-of select="concat(' ', @x:Name, ';&#10;')"/>
    </xsl:for-each>
    <xsl:value-of select="concat('public void InitializeComponent() {&#10;System.Windows.Application.LoadComponent(this, new System.Uri(&quot;/code;component/', $class, '.xaml&quot;, System.UriKind.Relative));&#10;')"/>
    <xsl:for-each select="//*[@x:Name]">
      <xsl:value-of select="concat(@x:Name, ' = (')"/>
      <xsl:call-template name="type"/>
      <xsl:value-of select="concat(')FindName(&quot;', @x:Name, '&quot;);&#10;')"/>
    </xsl:for-each>
    <xsl:value-of select="'} } }&#10;'"/>
  </xsl:template>
</xsl:stylesheet>
