using System.Text.Json.Serialization;

namespace MerkezKontrol.Server.Models.Api;

/// <summary>Tek yanıt zarfı: metin değer hata iletisidir (<c>{"errorMessage": "..."}</c>), diğer değerler "data" altında döner.</summary>
public sealed class ApiResponse<T>
{
    public ApiResponse(T value)
    {
        if (value is string s) ErrorMessage = s; else Data = value;
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ErrorMessage { get; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public T? Data { get; }
}

/// <summary>Sayfalı liste yanıtı.</summary>
public sealed record SayfaliSonuc<T>(int Toplam, int Sayfa, int Boyut, List<T> Kayitlar);
