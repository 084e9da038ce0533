namespace Odak.Asr.Pipeline;

/// <summary>
/// Ham de/dil-tespiti sonrası segment — alt modüller bunu tüketir.
/// </summary>
internal readonly record struct AsrRawSegment(
	double Start,
	double End,
	string Text,
	float Probability,
	string Language);
