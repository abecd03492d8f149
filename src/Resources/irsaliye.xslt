<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:n1="urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2" xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2" xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2" xmlns:exslt="urn:norremex:xslt-editor" exclude-result-prefixes="n1 cac cbc exslt" exslt:document="irsaliye">
  <xsl:output method="html" encoding="utf-8" doctype-system="about:legacy-compat"/>
  <xsl:decimal-format name="tr" decimal-separator="," grouping-separator="."/>
  <xsl:template match="/">
    <html>
      <head>
        <title>e-İrsaliye <xsl:value-of select="n1:DespatchAdvice/cbc:ID"/></title>
        <style>
@page { size: A4; margin: 10mm; }
body { margin: 0; font: 12px Arial, sans-serif; }
.despatch { max-width: 800px; margin: 0 auto; }
.despatch h1 { margin: 8px 0 0; font-size: 20px; }
.despatch-header, .despatch-parties { display: flex; justify-content: space-between; gap: 24px; margin-bottom: 16px; }
.despatch-parties > div { flex: 1; }
.despatch th { text-align: left; padding: 2px 6px; }
.despatch td { padding: 2px 6px; }
.lineitems { width: 100%; border-collapse: collapse; }
.lineitems th { background-color: #EDF5F6; }
.lineitems td { border-bottom: 1px solid #D5E1E8; }
.lineitems .num { text-align: right; }
</style>
      </head>
      <body>
        <xsl:for-each select="n1:DespatchAdvice">
          <div class="despatch">
            <div class="despatch-header">
              <div>
                <img alt="Firma logosu" data-exslt-logo="true" data-exslt-logo-width="160" data-exslt-logo-height="56" style="width: 160px; height: 56px; object-fit: contain;" src="data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAKAAAAA4CAMAAABNJAMxAAAACVBMVEXt9fYAeJMSNUxckcfmAAAAbUlEQVR42u3aSwqAMAwFwKf3P7Ru3BTxk1KsMG+ZBjqrQEqzTJ78AJiJAwgICAgICJise67OjvTUAQErwLPLK3VAwNHAu35AwFHAdigDAhrUgICAgHVgmzfL0ZN+QECvW4CAgICAgN8B/froygasbQrxt+4s9wAAAABJRU5ErkJggg=="/>
                <h1>e-İRSALİYE</h1>
              </div>
              <table>
                <tr><th>Senaryo</th><td><xsl:value-of select="cbc:ProfileID"/></td></tr>
                <tr><th>İrsaliye Tipi</th><td><xsl:value-of select="cbc:DespatchAdviceTypeCode"/></td></tr>
                <tr><th>İrsaliye No</th><td><xsl:value-of select="cbc:ID"/></td></tr>
                <tr><th>Düzenleme Tarihi</th><td><xsl:apply-templates select="cbc:IssueDate"/><xsl:value-of select="concat(' ', cbc:IssueTime)"/></td></tr>
                <tr><th>Sevk Tarihi</th><td><xsl:apply-templates select="cac:Shipment/cac:Delivery/cac:Despatch/cbc:ActualDespatchDate"/><xsl:value-of select="concat(' ', cac:Shipment/cac:Delivery/cac:Despatch/cbc:ActualDespatchTime)"/></td></tr>
                <tr><th>ETTN</th><td><xsl:value-of select="cbc:UUID"/></td></tr>
              </table>
            </div>
            <div class="despatch-parties">
              <div><b>Gönderici</b><xsl:apply-templates select="cac:DespatchSupplierParty/cac:Party"/></div>
              <div><b>Alıcı</b><xsl:apply-templates select="cac:DeliveryCustomerParty/cac:Party"/></div>
              <div>
                <b>Sevkiyat</b>
                <xsl:for-each select="cac:Shipment/cac:Delivery/cac:CarrierParty"><div>Taşıyıcı: <xsl:value-of select="cac:PartyName/cbc:Name"/></div></xsl:for-each>
                <xsl:for-each select="cac:Shipment/cac:ShipmentStage/cac:TransportMeans/cac:RoadTransport/cbc:LicensePlateID"><div>Plaka: <xsl:value-of select="."/></div></xsl:for-each>
                <xsl:for-each select="cac:Shipment/cac:ShipmentStage/cac:DriverPerson"><div>Sürücü: <xsl:value-of select="concat(cbc:FirstName, ' ', cbc:FamilyName, ' (', cbc:NationalityID, ')')"/></div></xsl:for-each>
                <xsl:for-each select="cac:Shipment/cac:Delivery/cac:DeliveryAddress"><div>Teslimat: <xsl:apply-templates select="."/></div></xsl:for-each>
              </div>
            </div>
            <table class="lineitems">
              <thead><tr><th>Sıra</th><th>Kod</th><th>Mal / Hizmet</th><th class="num">Miktar</th></tr></thead>
              <tbody>
                <xsl:for-each select="cac:DespatchLine">
                  <tr>
                    <td><xsl:value-of select="cbc:ID"/></td>
                    <td><xsl:value-of select="cac:Item/cac:SellersItemIdentification/cbc:ID"/></td>
                    <td><xsl:value-of select="cac:Item/cbc:Name"/></td>
                    <td class="num"><xsl:value-of select="format-number(cbc:DeliveredQuantity, '#.##0,###', 'tr')"/><xsl:choose><xsl:when test="cbc:DeliveredQuantity/@unitCode = 'C62'"> Adet</xsl:when><xsl:when test="cbc:DeliveredQuantity/@unitCode = 'KGM'"> kg</xsl:when><xsl:otherwise><xsl:value-of select="concat(' ', cbc:DeliveredQuantity/@unitCode)"/></xsl:otherwise></xsl:choose></td>
                  </tr>
                </xsl:for-each>
              </tbody>
            </table>
            <xsl:for-each select="cbc:Note"><p><xsl:value-of select="."/></p></xsl:for-each>
          </div>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>
  <xsl:template match="cac:Party">
    <div><xsl:value-of select="cac:PartyName/cbc:Name"/><xsl:value-of select="concat(cac:Person/cbc:FirstName, ' ', cac:Person/cbc:FamilyName)"/></div>
    <div><xsl:apply-templates select="cac:PostalAddress"/></div>
    <xsl:for-each select="cac:PartyTaxScheme/cac:TaxScheme/cbc:Name"><div>Vergi Dairesi: <xsl:value-of select="."/></div></xsl:for-each>
    <xsl:for-each select="cac:PartyIdentification/cbc:ID"><div><xsl:value-of select="@schemeID"/>: <xsl:value-of select="."/></div></xsl:for-each>
  </xsl:template>
  <xsl:template match="cac:PostalAddress | cac:DeliveryAddress">
    <xsl:value-of select="concat(cbc:StreetName, ' No: ', cbc:BuildingNumber, ', ', cbc:CitySubdivisionName, ' / ', cbc:CityName)"/>
  </xsl:template>
  <xsl:template match="cbc:IssueDate | cbc:ActualDespatchDate">
    <xsl:value-of select="concat(substring(., 9, 2), '.', substring(., 6, 2), '.', substring(., 1, 4))"/>
  </xsl:template>
</xsl:stylesheet>
