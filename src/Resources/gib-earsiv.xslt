<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:n1="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2" xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2" xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2" exclude-result-prefixes="n1 cac cbc">
  <xsl:output method="html" encoding="utf-8" doctype-system="about:legacy-compat"/>
  <xsl:decimal-format name="tr" decimal-separator="," grouping-separator="."/>
  <xsl:template match="/">
    <html>
      <head>
        <title>e-Arşiv Fatura</title>
        <style>
body { font: 11px Tahoma, Arial, sans-serif; width: 800px; margin: 0 auto; }
h1 { font-size: 16px; margin: 0; }
table { border-collapse: collapse; }
#lineTable { width: 800px; margin-top: 10px; }
#lineTable th, #lineTable td, #budgetContainerTable td { border: 1px solid #000; padding: 2px 4px; }
#lineTable th { background-color: #eee; }
#budgetContainerTable { margin: 10px 0 0 auto; }
.r { text-align: right; }
</style>
      </head>
      <body>
        <xsl:for-each select="n1:Invoice">
          <table width="800">
            <tr valign="top">
              <td width="40%">
                <xsl:apply-templates select="cac:AccountingSupplierParty/cac:Party"/>
              </td>
              <td width="20%" align="center"><h1>e-Arşiv Fatura</h1></td>
              <td width="20%"></td>
              <td width="20%" align="right"><div id="qrcode"></div></td>
            </tr>
            <tr valign="top">
              <td>
                <b>SAYIN</b>
                <xsl:apply-templates select="cac:AccountingCustomerParty/cac:Party"/>
              </td>
              <td colspan="3" align="right">
                <table id="despatchTable">
                  <tr><td><b>Özelleştirme No:</b></td><td><xsl:value-of select="cbc:CustomizationID"/></td></tr>
                  <tr><td><b>Senaryo:</b></td><td><xsl:value-of select="cbc:ProfileID"/></td></tr>
                  <tr><td><b>Fatura Tipi:</b></td><td><xsl:value-of select="cbc:InvoiceTypeCode"/></td></tr>
                  <tr><td><b>Fatura No:</b></td><td><xsl:value-of select="cbc:ID"/></td></tr>
                  <tr><td><b>Fatura Tarihi:</b></td><td><xsl:value-of select="concat(substring(cbc:IssueDate, 9, 2), '-', substring(cbc:IssueDate, 6, 2), '-', substring(cbc:IssueDate, 1, 4))"/></td></tr>
                </table>
              </td>
            </tr>
            <tr><td colspan="4"><b>ETTN: </b><xsl:value-of select="cbc:UUID"/></td></tr>
          </table>
          <table id="lineTable">
            <thead>
              <tr><th>Sıra No</th><th>Mal Hizmet</th><th>Miktar</th><th>Birim Fiyat</th><th>İskonto Tutarı</th><th>KDV Oranı</th><th>KDV Tutarı</th><th>Mal Hizmet Tutarı</th></tr>
            </thead>
            <tbody>
              <xsl:for-each select="cac:InvoiceLine">
                <tr>
                  <td><xsl:value-of select="cbc:ID"/></td>
                  <td><xsl:value-of select="cac:Item/cbc:Name"/></td>
                  <td class="r"><xsl:value-of select="format-number(cbc:InvoicedQuantity, '#.##0,###', 'tr')"/><xsl:text> </xsl:text><xsl:value-of select="cbc:InvoicedQuantity/@unitCode"/></td>
                  <td class="r"><xsl:apply-templates select="cac:Price/cbc:PriceAmount"/></td>
                  <td class="r"><xsl:apply-templates select="cac:AllowanceCharge[cbc:ChargeIndicator = 'false']/cbc:Amount"/></td>
                  <td class="r"><xsl:for-each select="cac:TaxTotal/cac:TaxSubtotal">%<xsl:value-of select="cbc:Percent"/></xsl:for-each></td>
                  <td class="r"><xsl:apply-templates select="cac:TaxTotal/cbc:TaxAmount"/></td>
                  <td class="r"><xsl:apply-templates select="cbc:LineExtensionAmount"/></td>
                </tr>
              </xsl:for-each>
            </tbody>
          </table>
          <table id="budgetContainerTable">
            <tr><td>Mal Hizmet Toplam Tutarı</td><td class="r"><xsl:apply-templates select="cac:LegalMonetaryTotal/cbc:LineExtensionAmount"/></td></tr>
            <tr><td>Toplam İskonto</td><td class="r"><xsl:apply-templates select="cac:LegalMonetaryTotal/cbc:AllowanceTotalAmount"/></td></tr>
            <xsl:for-each select="cac:TaxTotal/cac:TaxSubtotal">
              <tr><td>Hesaplanan <xsl:value-of select="cac:TaxCategory/cac:TaxScheme/cbc:Name"/> (%<xsl:value-of select="cbc:Percent"/>)</td><td class="r"><xsl:apply-templates select="cbc:TaxAmount"/></td></tr>
            </xsl:for-each>
            <tr><td>Vergiler Dahil Toplam Tutar</td><td class="r"><xsl:apply-templates select="cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount"/></td></tr>
            <tr><td>Ödenecek Tutar</td><td class="r"><xsl:apply-templates select="cac:LegalMonetaryTotal/cbc:PayableAmount"/></td></tr>
          </table>
          <table id="notesTable" width="800">
            <tr><td><xsl:for-each select="cbc:Note"><b>Not: </b><xsl:value-of select="."/><br/></xsl:for-each></td></tr>
          </table>
          <div id="qrvalue" style="display: none;">
            <xsl:value-of select="concat('{&quot;vkntckn&quot;:&quot;', cac:AccountingSupplierParty/cac:Party/cac:PartyIdentification/cbc:ID[@schemeID = 'VKN' or @schemeID = 'TCKN'], '&quot;,&quot;avkntckn&quot;:&quot;', cac:AccountingCustomerParty/cac:Party/cac:PartyIdentification/cbc:ID[@schemeID = 'VKN' or @schemeID = 'TCKN'], '&quot;,&quot;senaryo&quot;:&quot;', cbc:ProfileID, '&quot;,&quot;tip&quot;:&quot;', cbc:InvoiceTypeCode, '&quot;,&quot;tarih&quot;:&quot;', cbc:IssueDate, '&quot;,&quot;no&quot;:&quot;', cbc:ID, '&quot;,&quot;ettn&quot;:&quot;', cbc:UUID, '&quot;,&quot;parabirimi&quot;:&quot;', cbc:DocumentCurrencyCode, '&quot;,&quot;malhizmettoplam&quot;:&quot;', cac:LegalMonetaryTotal/cbc:LineExtensionAmount, '&quot;,&quot;vergidahil&quot;:&quot;', cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount, '&quot;,&quot;odenecek&quot;:&quot;', cac:LegalMonetaryTotal/cbc:PayableAmount, '&quot;}')"/>
          </div>
        </xsl:for-each>
        <script><![CDATA[var QRCode; /* qrcodejs */]]></script>
        <script><![CDATA[
(function () {
  var slot = document.getElementById('qrcode'), value = document.getElementById('qrvalue');
  if (slot && value && !slot.firstChild) new QRCode(slot, { text: value.textContent.trim(), width: 120, height: 120, correctLevel: QRCode.CorrectLevel.M });
}());
]]></script>
      </body>
    </html>
  </xsl:template>
  <xsl:template match="cac:Party">
    <br/><b><xsl:value-of select="cac:PartyName/cbc:Name"/><xsl:value-of select="concat(cac:Person/cbc:FirstName, ' ', cac:Person/cbc:FamilyName)"/></b><br/>
    <xsl:value-of select="concat(cac:PostalAddress/cbc:StreetName, ' No: ', cac:PostalAddress/cbc:BuildingNumber)"/><br/>
    <xsl:value-of select="concat(cac:PostalAddress/cbc:CitySubdivisionName, ' / ', cac:PostalAddress/cbc:CityName)"/><br/>
    <xsl:for-each select="cac:PartyTaxScheme/cac:TaxScheme/cbc:Name">Vergi Dairesi: <xsl:value-of select="."/><br/></xsl:for-each>
    <xsl:for-each select="cac:PartyIdentification/cbc:ID"><xsl:value-of select="@schemeID"/>: <xsl:value-of select="."/><br/></xsl:for-each>
    <xsl:for-each select="cac:Contact/cbc:ElectronicMail">E-Posta: <xsl:value-of select="."/><br/></xsl:for-each>
  </xsl:template>
  <xsl:template match="*[@currencyID]">
    <xsl:value-of select="concat(format-number(., '#.##0,00', 'tr'), ' ', @currencyID)"/>
  </xsl:template>
</xsl:stylesheet>
