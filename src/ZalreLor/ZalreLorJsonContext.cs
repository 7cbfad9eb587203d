using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalreLor
{
	[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
	[JsonSerializable(typeof(List<ArchiveQsoRecord>))]
	[JsonSerializable(typeof(ArchiveQsoRecord))]
	[JsonSerializable(typeof(List<VaultArchiveDisplayRecord>))]
	[JsonSerializable(typeof(VaultArchiveDisplayRecord))]
	[JsonSerializable(typeof(List<QsoVectorRecord>))]
	[JsonSerializable(typeof(QsoVectorRecord))]
	[JsonSerializable(typeof(PatternStreamItem))]
	[JsonSerializable(typeof(List<PatternStreamItem>))]
	[JsonSerializable(typeof(PatternStreamPayload))]
	[JsonSerializable(typeof(LeasePayload))]
	[JsonSerializable(typeof(List<string>))]
	[JsonSerializable(typeof(Dictionary<string, object>))]
	[JsonSerializable(typeof(List<Dictionary<string, object>>))]
	internal partial class ZalreLorJsonContext : JsonSerializerContext
	{
	}
}
