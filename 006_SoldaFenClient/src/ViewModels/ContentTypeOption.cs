/*
 * Pairs an integer value with a display name.
 */
using SoldaFen.Common;
namespace SoldaFen.Client.ViewModels;
public sealed record ContentTypeOption(int Value, string Name);
