// Stand-in for X500DistinguishedName.EnumerateRelativeDistinguishedNames() and
// X500RelativeDistinguishedName, which are .NET 7+ and missing on net48/Mono: reads the name's
// DER RawData with System.Formats.Asn1, with the members SignatureValidator uses.
using System.Formats.Asn1;

namespace System.Security.Cryptography.X509Certificates;

public sealed class X500RelativeDistinguishedName
{
    private readonly List<(Oid type, string value)> _elements;

    private X500RelativeDistinguishedName(List<(Oid type, string value)> elements)
    {
        _elements = elements;
    }

    public bool HasMultipleElements => _elements.Count > 1;

    public Oid GetSingleElementType() => Single().type;

    public string GetSingleElementValue() => Single().value;

    private (Oid type, string value) Single()
    {
        if (HasMultipleElements)
            throw new InvalidOperationException("The relative distinguished name has more than one element.");
        return _elements[0];
    }

    // Name ::= SEQUENCE OF RelativeDistinguishedName; RDN ::= SET OF AttributeTypeAndValue;
    // AttributeTypeAndValue ::= SEQUENCE { type OID, value ANY }.
    internal static IEnumerable<X500RelativeDistinguishedName> Read(byte[] rawData)
    {
        var rdns = new List<X500RelativeDistinguishedName>();
        AsnReader name = new AsnReader(rawData, AsnEncodingRules.DER).ReadSequence();
        while (name.HasData)
        {
            AsnReader set = name.ReadSetOf();
            var elements = new List<(Oid, string)>();
            while (set.HasData)
            {
                AsnReader pair = set.ReadSequence();
                var type = new Oid(pair.ReadObjectIdentifier());
                elements.Add((type, ReadValue(pair)));
            }
            rdns.Add(new X500RelativeDistinguishedName(elements));
        }
        return rdns;
    }

    // The value is a string type for the usual attributes; anything else gives null.
    private static string ReadValue(AsnReader pair)
    {
        Asn1Tag tag = pair.PeekTag();
        if (tag.TagClass == TagClass.Universal)
        {
            switch ((UniversalTagNumber)tag.TagValue)
            {
                case UniversalTagNumber.UTF8String:
                case UniversalTagNumber.PrintableString:
                case UniversalTagNumber.IA5String:
                case UniversalTagNumber.BMPString:
                case UniversalTagNumber.T61String:
                case UniversalTagNumber.VisibleString:
                case UniversalTagNumber.NumericString:
                    return pair.ReadCharacterString((UniversalTagNumber)tag.TagValue);
            }
        }
        pair.ReadEncodedValue();
        return null;
    }
}

public static class X500DistinguishedNameExtensions
{
    /// <summary>
    /// Takes no reversed argument and yields the RDNs in RawData order; the .NET 7 method defaults
    /// to reversed = true, which gives the last RDN first.
    /// </summary>
    public static IEnumerable<X500RelativeDistinguishedName> EnumerateRelativeDistinguishedNames(this X500DistinguishedName name)
    {
        return X500RelativeDistinguishedName.Read(name.RawData);
    }
}
