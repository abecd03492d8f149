<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:n1="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2" xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2" xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2" exclude-result-prefixes="n1 cac cbc">
  <xsl:output method="html" encoding="utf-8" doctype-system="about:legacy-compat"/>
  <xsl:decimal-format name="tr" decimal-separator="," grouping-separator="."/>
  <xsl:param name="exslt-show-code" select="true()"/>
  <xsl:param name="exslt-show-discount" select="true()"/>
  <xsl:param name="exslt-show-gtip" select="false()"/>
  <xsl:template match="/">
    <html>
      <head>
        <title>e-Fatura <xsl:value-of select="n1:Invoice/cbc:ID"/></title>
        <style>
@page { size: A4; margin: 10mm; }
body { margin: 0; font: 12px Arial, sans-serif; }
.invoice { max-width: 800px; margin: 0 auto; color: #12354C; }
.invoice h1 { margin: 8px 0 0; font-size: 20px; }
.invoice-header { display: flex; justify-content: space-between; align-items: flex-start; gap: 12px; }
.invoice-header-details { border: 1px solid #D5E1E8; border-collapse: collapse; }
.invoice-header-details th, .invoice-header-details td { padding: 2px 6px; text-align: left; }
.invoice-parties { display: flex; gap: 24px; margin: 16px 0; }
.invoice-parties > div { flex: 1; }
.party-caption { color: #007893; font-weight: bold; }
.invoice-party-name { color: #12354C; font-weight: bold; }
.lineitems, .bank-details table { width: 100%; border-collapse: collapse; }
.lineitems > thead > tr > th, .bank-details thead th { background-color: #EDF5F6; padding: 4px; text-align: left; }
.lineitems > tbody > tr > td, .bank-details td { border-bottom: 1px solid #D5E1E8; padding: 4px; }
.lineitem-product__name { color: #12354C; }
.lineitems .num { text-align: right; }
.totals { margin: 12px 0 0 auto; }
.totals td { padding: 2px 6px; text-align: right; }
.totals .totals__payable { color: #007893; }
.bank-details { margin-top: 12px; }
.bank-details h2 { margin: 0 0 4px; font-size: 1em; }
.invoice-footer { margin-top: 12px; padding-top: 4px; border-top: 1px solid #D5E1E8; }
.invoice-footer a { color: #007893; }
</style>
        <style data-exslt-palette="true"/>
      </head>
      <body>
        <xsl:for-each select="n1:Invoice">
          <div class="invoice">
            <div class="invoice-header">
              <div class="invoice-brand">
                <img alt="Firma logosu" data-exslt-logo="true" data-exslt-logo-width="160" data-exslt-logo-height="56" style="width: 160px; height: 56px; object-fit: contain;" src="data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAKAAAAA4CAMAAABNJAMxAAAACVBMVEXt9fYAeJMSNUxckcfmAAAAbUlEQVR42u3aSwqAMAwFwKf3P7Ru3BTxk1KsMG+ZBjqrQEqzTJ78AJiJAwgICAgICJise67OjvTUAQErwLPLK3VAwNHAu35AwFHAdigDAhrUgICAgHVgmzfL0ZN+QECvW4CAgICAgN8B/froygasbQrxt+4s9wAAAABJRU5ErkJggg=="/>
                <h1>e-FATURA</h1>
              </div>
              <table class="invoice-header-details">
                <tr><th>Senaryo</th><td><xsl:value-of select="cbc:ProfileID"/></td></tr>
                <tr><th>Fatura Tipi</th><td><xsl:value-of select="cbc:InvoiceTypeCode"/></td></tr>
                <tr><th>Fatura No</th><td><xsl:value-of select="cbc:ID"/></td></tr>
                <tr><th>Fatura Tarihi</th><td><xsl:apply-templates select="cbc:IssueDate"/></td></tr>
                <tr><th>ETTN</th><td><xsl:value-of select="cbc:UUID"/></td></tr>
              </table>
              <div id="qrcode" class="invoice-brand__qr"></div>
            </div>
            <div class="invoice-parties">
              <div class="invoice-parties__supplier">
                <div class="party-caption">Satıcı</div>
                <xsl:apply-templates select="cac:AccountingSupplierParty/cac:Party"/>
              </div>
              <div class="invoice-parties__customer">
                <div class="party-caption">Sayın</div>
                <xsl:apply-templates select="cac:AccountingCustomerParty/cac:Party"/>
              </div>
            </div>
            <table class="lineitems">
              <thead>
                <tr>
                  <th>Sıra</th>
                  <xsl:if test="$exslt-show-code"><th>Kod</th></xsl:if>
                  <th>Mal / Hizmet</th>
                  <th class="num">Miktar</th>
                  <th class="num">Birim Fiyat</th>
                  <xsl:if test="$exslt-show-discount"><th class="num">İskonto</th></xsl:if>
                  <th class="num">KDV</th>
                  <th class="num">Tutar</th>
                  <xsl:if test="$exslt-show-gtip"><th>GTİP</th></xsl:if>
                </tr>
              </thead>
              <tbody>
                <xsl:for-each select="cac:InvoiceLine">
                  <tr>
                    <td><xsl:value-of select="cbc:ID"/></td>
                    <xsl:if test="$exslt-show-code"><td><xsl:value-of select="cac:Item/cac:SellersItemIdentification/cbc:ID"/></td></xsl:if>
                    <td class="lineitem-product__name"><xsl:value-of select="cac:Item/cbc:Name"/></td>
                    <td class="num"><xsl:apply-templates select="cbc:InvoicedQuantity"/></td>
                    <td class="num"><xsl:apply-templates select="cac:Price/cbc:PriceAmount"/></td>
                    <xsl:if test="$exslt-show-discount"><td class="num"><xsl:apply-templates select="cac:AllowanceCharge[cbc:ChargeIndicator = 'false']/cbc:Amount"/></td></xsl:if>
                    <td class="num"><xsl:for-each select="cac:TaxTotal/cac:TaxSubtotal">%<xsl:value-of select="cbc:Percent"/><xsl:text> </xsl:text><xsl:apply-templates select="cbc:TaxAmount"/></xsl:for-each></td>
                    <td class="num"><xsl:apply-templates select="cbc:LineExtensionAmount"/></td>
                    <xsl:if test="$exslt-show-gtip"><td><xsl:value-of select="cac:Delivery/cac:Shipment/cac:GoodsItem/cbc:RequiredCustomsID"/></td></xsl:if>
                  </tr>
                </xsl:for-each>
              </tbody>
            </table>
            <table class="totals">
              <tr><td>Mal Hizmet Toplam Tutarı</td><td><xsl:apply-templates select="cac:LegalMonetaryTotal/cbc:LineExtensionAmount"/></td></tr>
              <xsl:if test="cac:LegalMonetaryTotal/cbc:AllowanceTotalAmount &gt; 0">
                <tr><td>Toplam İskonto</td><td><xsl:apply-templates select="cac:LegalMonetaryTotal/cbc:AllowanceTotalAmount"/></td></tr>
              </xsl:if>
              <xsl:for-each select="cac:TaxTotal/cac:TaxSubtotal">
                <tr><td>Hesaplanan <xsl:value-of select="cac:TaxCategory/cac:TaxScheme/cbc:Name"/> (%<xsl:value-of select="cbc:Percent"/>)</td><td><xsl:apply-templates select="cbc:TaxAmount"/></td></tr>
              </xsl:for-each>
              <tr><td>Vergiler Dahil Toplam Tutar</td><td><xsl:apply-templates select="cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount"/></td></tr>
              <tr class="totals__payable"><td><strong>Ödenecek Tutar</strong></td><td><strong><xsl:apply-templates select="cac:LegalMonetaryTotal/cbc:PayableAmount"/></strong></td></tr>
            </table>
            <xsl:variable name="bankAccounts" select="/*/cac:PaymentMeans/cac:PayeeFinancialAccount[cbc:ID[normalize-space()]]"/>
            <xsl:if test="$bankAccounts">
              <div class="bank-details" data-role="bank-details">
                <h2>Banka Bilgileri</h2>
                <table aria-label="Banka Bilgileri">
                  <thead><tr><th scope="col">Banka / Şube</th><th scope="col">IBAN / Hesap No</th></tr></thead>
                  <tbody>
                    <xsl:for-each select="$bankAccounts">
                      <tr>
                        <td><strong><xsl:value-of select="cac:FinancialInstitutionBranch/cac:FinancialInstitution/cbc:Name"/></strong><xsl:if test="cac:FinancialInstitutionBranch/cbc:Name"> · <xsl:value-of select="cac:FinancialInstitutionBranch/cbc:Name"/></xsl:if></td>
                        <td><strong class="bank-details__account"><xsl:value-of select="cbc:ID"/></strong><xsl:if test="cbc:CurrencyCode"> · <xsl:value-of select="cbc:CurrencyCode"/></xsl:if></td>
                      </tr>
                    </xsl:for-each>
                  </tbody>
                </table>
              </div>
            </xsl:if>
            <div class="invoice-notes">
              <xsl:for-each select="cbc:Note"><p><xsl:value-of select="."/></p></xsl:for-each>
            </div>
            <div class="invoice-footer">
              <xsl:value-of select="cac:AccountingSupplierParty/cac:Party/cac:PartyName/cbc:Name"/>
              <xsl:for-each select="cac:AccountingSupplierParty/cac:Party/cbc:WebsiteURI"> · <a href="{.}"><xsl:value-of select="."/></a></xsl:for-each>
            </div>
            <div id="qrvalue" style="display: none;"><xsl:call-template name="qrPayload"/></div>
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
    <div class="invoice-party-name">
      <xsl:value-of select="cac:PartyName/cbc:Name"/>
      <xsl:if test="not(cac:PartyName/cbc:Name)"><xsl:value-of select="concat(cac:Person/cbc:FirstName, ' ', cac:Person/cbc:FamilyName)"/></xsl:if>
    </div>
    <xsl:for-each select="cac:PostalAddress">
      <div><xsl:value-of select="cbc:StreetName"/><xsl:if test="cbc:BuildingNumber"> No: <xsl:value-of select="cbc:BuildingNumber"/></xsl:if></div>
      <div><xsl:value-of select="normalize-space(concat(cbc:PostalZone, ' ', cbc:CitySubdivisionName, ' / ', cbc:CityName))"/></div>
    </xsl:for-each>
    <xsl:for-each select="cac:PartyTaxScheme/cac:TaxScheme/cbc:Name"><div>Vergi Dairesi: <xsl:value-of select="."/></div></xsl:for-each>
    <xsl:for-each select="cac:PartyIdentification/cbc:ID"><div><xsl:value-of select="@schemeID"/>: <xsl:value-of select="."/></div></xsl:for-each>
    <xsl:for-each select="cac:Contact/cbc:Telephone"><div>Tel: <xsl:value-of select="."/></div></xsl:for-each>
    <xsl:for-each select="cac:Contact/cbc:ElectronicMail"><div>E-posta: <xsl:value-of select="."/></div></xsl:for-each>
  </xsl:template>
  <xsl:template match="cbc:IssueDate">
    <xsl:value-of select="concat(substring(., 9, 2), '.', substring(., 6, 2), '.', substring(., 1, 4))"/>
  </xsl:template>
  <xsl:template match="*[@unitCode]">
    <xsl:value-of select="format-number(., '#.##0,###', 'tr')"/>
    <xsl:choose>
      <xsl:when test="@unitCode = 'C62'"> Adet</xsl:when>
      <xsl:when test="@unitCode = 'HUR'"> Saat</xsl:when>
      <xsl:when test="@unitCode = 'KGM'"> kg</xsl:when>
      <xsl:otherwise><xsl:value-of select="concat(' ', @unitCode)"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
  <xsl:template match="*[@currencyID]">
    <xsl:value-of select="format-number(., '#.##0,00', 'tr')"/>
    <xsl:choose>
      <xsl:when test="@currencyID = 'TRY'"> TL</xsl:when>
      <xsl:otherwise><xsl:value-of select="concat(' ', @currencyID)"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
  <xsl:template name="qrPayload">
    <xsl:value-of select="concat('{&quot;vkntckn&quot;:&quot;', cac:AccountingSupplierParty/cac:Party/cac:PartyIdentification/cbc:ID[@schemeID = 'VKN' or @schemeID = 'TCKN'], '&quot;,&quot;avkntckn&quot;:&quot;', cac:AccountingCustomerParty/cac:Party/cac:PartyIdentification/cbc:ID[@schemeID = 'VKN' or @schemeID = 'TCKN'], '&quot;,&quot;senaryo&quot;:&quot;', cbc:ProfileID, '&quot;,&quot;tip&quot;:&quot;', cbc:InvoiceTypeCode, '&quot;,&quot;tarih&quot;:&quot;', cbc:IssueDate, '&quot;,&quot;no&quot;:&quot;', cbc:ID, '&quot;,&quot;ettn&quot;:&quot;', cbc:UUID, '&quot;,&quot;parabirimi&quot;:&quot;', cbc:DocumentCurrencyCode, '&quot;,&quot;malhizmettoplam&quot;:&quot;', cac:LegalMonetaryTotal/cbc:LineExtensionAmount, '&quot;')"/>
    <xsl:for-each select="cac:TaxTotal/cac:TaxSubtotal[cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode = '0015']">
      <xsl:value-of select="concat(',&quot;kdvmatrah(', cbc:Percent, ')&quot;:&quot;', cbc:TaxableAmount, '&quot;,&quot;hesaplanankdv(', cbc:Percent, ')&quot;:&quot;', cbc:TaxAmount, '&quot;')"/>
    </xsl:for-each>
    <xsl:value-of select="concat(',&quot;vergidahil&quot;:&quot;', cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount, '&quot;,&quot;odenecek&quot;:&quot;', cac:LegalMonetaryTotal/cbc:PayableAmount, '&quot;}')"/>
  </xsl:template>
</xsl:stylesheet>
