/*
 * Joins the text of numbered chunks, in index order, into one JSON string. A chunk may hold at
 * most 1024 characters. The first bad chunk count, name or text stops the read and returns a coded
 * error. UnityJsonChunks supplies chunks from the children of a Transform, each carrying a
 * TextMesh.
 */
namespace GalriBex.Content;

using UnityEngine;

public static class ChunkedJson {
    public static bool TryRead<T>(T chunks, out string json, out string error, int maxChunks = 4096)
        where T : IJsonChunks {
        // The count error is set before the first check, so an out-of-range count can return false
        // straight away.
        json = null; error = "CHUNK_COUNT: expected 1.." + maxChunks + " direct children";
        if (chunks.Count < 1 || chunks.Count > maxChunks) return false;
        // Capacity is capped at 64 KiB, e.g. 3 chunks reserve 3072 characters and 100 chunks
        // reserve 65536.
        var builder = new System.Text.StringBuilder(System.Math.Min(chunks.Count * 1024, 65536));
        for (int i = 0; i < chunks.Count; i++) {
            // Names must be the zero-padded index, e.g. child 12 must be "0012".
            if (chunks.Name(i) != i.ToString("D4")) { error = "CHUNK_NAME: sibling " + i + " must be named " + i.ToString("D4"); return false; }
            var text = chunks.Text(i);
            if (text == null) { error = "CHUNK_TEXT: missing TextMesh at " + i.ToString("D4"); return false; }
            if (text.Length > 1024) { error = "CHUNK_SIZE: " + i.ToString("D4") + " exceeds 1024 characters"; return false; }
            builder.Append(text);
        }
        json = builder.ToString(); error = ""; return true;
    }
}

public readonly struct UnityJsonChunks : IJsonChunks {
    readonly Transform _root;
    public UnityJsonChunks(Transform root) { _root = root; }
    /// <summary>
    /// A null or destroyed root counts as zero children, so TryRead fails with CHUNK_COUNT.
    /// </summary>
    public int Count => _root ? _root.childCount : 0;
    public string Name(int index) => _root.GetChild(index).name;
    /// <summary>
    /// A child without a TextMesh yields null, which TryRead reports as CHUNK_TEXT.
    /// </summary>
    public string Text(int index) { var text = _root.GetChild(index).GetComponent<TextMesh>(); return text ? text.text : null; }
}
