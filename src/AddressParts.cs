/// <summary>
/// Carries the four address fields that ParseAddress splits out of raw card text.
/// </summary>
internal sealed record AddressParts(
    string Street,
    string Subdistrict,
    string District,
    string Province);
