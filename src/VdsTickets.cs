/*
 * Builds signed binary VDS tickets and derives a UDP session key from each one, keyed by a 32-byte
 * secret that LoadSecret reads from a hex file. A ticket holds a version byte, the expiry, slot,
 * team and three length-prefixed UTF-8 strings, followed by an HMAC-SHA256 tag over those bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace SpectreEasy{
/// <summary>
/// After trimming, the file must hold exactly 64 lowercase hex digits, and each pair becomes one
/// byte.
/// </summary>
public static class VdsTickets{public const long LifetimeMillis=10*60*1000;public static byte[] LoadSecret(string file){string v=File.ReadAllText(file).Trim();if(!Regex.IsMatch(v,"\\A[a-f0-9]{64}\\z"))throw new InvalidDataException("Invalid VDS ticket secret");byte[] r=new byte[32];for(int i=0;i<32;i++)r[i]=Convert.ToByte(v.Substring(i*2,2),16);return r;}
 /// <summary>
 /// The length prefix is one byte, so text over 255 UTF-8 bytes is rejected, and null is written as
 /// length zero.
 /// </summary>
 static void Text(MemoryStream m,string value){byte[] b=Encoding.UTF8.GetBytes(value??"");if(b.Length>255)throw new ArgumentException("Ticket text too long");m.WriteByte((byte)b.Length);m.Write(b,0,b.Length);}
 /// <summary>
 /// The expiry is written in machine byte order. The 32-byte tag covers only the body and is
 /// appended after it.
 /// </summary>
 public static byte[] Make(byte[] secret,long expiresMs,int slot,int team,string playerId,string nickname,string matchId){if(slot<0||slot>5||team<0||team>255)throw new ArgumentException("Invalid ticket slot");using(var m=new MemoryStream()){m.WriteByte(1);m.Write(BitConverter.GetBytes((ulong)expiresMs),0,8);m.WriteByte((byte)slot);m.WriteByte((byte)team);Text(m,playerId);Text(m,nickname);Text(m,matchId);var body=m.ToArray();using(var h=new HMACSHA256(secret)){var t=h.ComputeHash(body);m.Write(t,0,t.Length);}return m.ToArray();}}
    /// <summary>
    /// The key is an HMAC over a fixed ASCII label followed by the whole ticket, tag included.
    /// </summary>
    public static byte[] SessionKey(byte[] secret,byte[] ticket){byte[] p=Encoding.ASCII.GetBytes("spectre-udp-key");byte[] c=new byte[p.Length+ticket.Length];Buffer.BlockCopy(p,0,c,0,p.Length);Buffer.BlockCopy(ticket,0,c,p.Length,ticket.Length);using(var h=new HMACSHA256(secret))return h.ComputeHash(c);}
}
}
