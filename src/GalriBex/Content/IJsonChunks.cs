namespace GalriBex.Content;

/// <summary>Ordered text chunks that together hold one JSON document (see ChunkedJson.TryRead).</summary>
public interface IJsonChunks {
    int Count { get; }
    string Name(int index);
    /// <summary>The chunk's text, or null when it has none.</summary>
    string Text(int index);
}
