using System.IO;

namespace Quorum.Desktop.Services;

/// <summary>Framework-agnostic description of one file to upload.</summary>
public sealed record QuorumUploadFile(string FileName, string ContentType, Stream Content);
