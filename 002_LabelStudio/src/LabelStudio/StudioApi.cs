using System.Text.Json;

namespace LabelStudio;

public static class StudioApi
{
    public static string PipeName => throw new NotImplementedException();
    public static readonly JsonSerializerOptions Json = new();
    public static string Serialize(object value) => throw new NotImplementedException();
    public static object Text(object value) => throw new NotImplementedException();
    public static object Error(string message) => throw new NotImplementedException();
    public static object Schema(Type type) => throw new NotImplementedException();
    public static Task Bridge() => throw new NotImplementedException();
}
