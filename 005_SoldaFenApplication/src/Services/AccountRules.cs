/*
 * Static validators for account fields. Each one throws ValidationException with a user-facing
 * message on bad input. Username also refuses reserved names with ConflictException. Email returns
 * the address lowercased.
 */
using System.Net.Mail;
using SoldaFen.Application.Common;
using SoldaFen.Common;

namespace SoldaFen.Application.Services;

public static class AccountRules
{
    public const string UsernameRule="Username must be 8-64 characters: letters, digits, dot, underscore or hyphen.";
    public const string PasswordRule="Password must be 8-128 visible ASCII characters without spaces; common weak passwords are not allowed.";
    /// <summary>
    /// Matched case-insensitively, so "PASSWORD1" is rejected as well.
    /// </summary>
    private static readonly HashSet<string> Weak=new(StringComparer.OrdinalIgnoreCase){"password","password1","password123","password1234","12345678","123456789","1234567890","12345678910","qwertyui","qwerty123","qwertyuiop","abcdefgh","abcdefghijk","admin123","admin1234","letmein123","iloveyou","welcome1","welcome123","00000000","11111111"};
    public static void Username(string value)
    {if(value is null||value.Length is<8 or>64||value.Any(c=>!(char.IsAsciiLetterOrDigit(c)||c is '_'or'-'or'.')))throw new ValidationException(UsernameRule);
        // Reserved names are refused in any letter case, and only after the format check passes.
        if(value.Equals("soldafen-system-owner",StringComparison.OrdinalIgnoreCase)||value.Equals(SoldaFenControl.SystemOwnerDisplayName,StringComparison.OrdinalIgnoreCase))throw new ConflictException("Username is reserved.");}
    public static void Password(string value,string confirmation)
    {if(value is null||value.Length is<8 or>128||value.Any(c=>c<33||c>126)||Weak.Contains(value)||value.Distinct().Count()<3)throw new ValidationException(PasswordRule);
        if(value!=confirmation)throw new ValidationException("Passwords do not match.");}
    public static string Email(string value)
    {if(value is null||value.Length is<3 or>254||value!=value.Trim()||value.Any(c=>c<=' '||c>=127)||!MailAddress.TryCreate(value,out var m)||m.Address!=value||!value.Contains('@')||!value[(value.LastIndexOf('@')+1)..].Contains('.'))throw new ValidationException("Enter a valid email address.");return value.ToLowerInvariant();}
}
