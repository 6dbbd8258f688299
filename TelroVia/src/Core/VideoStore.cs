using System.Security.Cryptography;
using System.Text.Json;

namespace TelroVia.Core;

/// <summary>Видео туралы мәлімет.</summary>
public sealed record VideoInfo(string Id, string Title, string Caption, string Kind, string Src,
  string Thumb, int DurationSec, int Width, int Height, long Bytes, string PublishedAt,
  int Likes, int Comments, bool Liked)
{
  /// <summary>Тік видео: биіктігі енінен үлкен.</summary>
  public bool Portrait => Width > 0 && Height > Width;
  /// <summary>Биіктіктің енге қатынасы; өлшемдер белгісіз болса 16:9 деп есептеледі.</summary>
  public double Ratio => Width > 0 && Height > 0 ? (double)Height / Width : 9.0 / 16;
}

/// <summary>Видеоға жазылған пікір және оған берілген жауаптар.</summary>
public sealed record VideoComment(string Id, string? ParentId, int Depth, string Author, bool Mine,
  bool Deleted, string Body, int Likes, bool Liked, string CreatedAt,
  IReadOnlyList<VideoComment> Replies);
