<?xml version="1.0" encoding="utf-8"?>
<!-- CorelDRAW's add-on UI file: registers the 图醒 docker, which hosts ElbeRa.Cdr.DockerUI. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:frmwrk="Corel Framework Data" exclude-result-prefixes="frmwrk">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>

  <frmwrk:uiconfig>
    <frmwrk:applicationInfo userConfiguration="true"/>
  </frmwrk:uiconfig>

  <!-- Copies everything else as it is. -->
  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/items">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <itemData guid="4c4d483d-ed37-413d-b424-94b3c8334e32" type="wpfhost"
                hostedType="Addons\ElbeRa\ElbeRa.Cdr.dll,ElbeRa.Cdr.DockerUI" enable="true"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/dockers">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <dockerData guid="9c5d590f-9cd9-42fe-848c-de9d43eaba3d" caption="图醒" wantReturn="true" focusStyle="noThrow">
        <container>
          <item dock="fill" margin="0,0,0,0" guidRef="4c4d483d-ed37-413d-b424-94b3c8334e32"/>
        </container>
      </dockerData>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
