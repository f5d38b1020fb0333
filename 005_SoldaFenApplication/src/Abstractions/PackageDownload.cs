/*
 * Carries a package stream together with its file name and size.
 */
using System.IO;

namespace SoldaFen.Application.Abstractions;
public sealed record PackageDownload(Stream Content, string FileName, long Size);
