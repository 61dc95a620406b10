namespace Syrinix.Services.Knowledge;

/// <summary>Values of <see cref="KDocument.Status"/> as KnowledgeStore writes them.</summary>
public static class DocStatus
{
    public const string Pending = "pending";
    public const string Indexing = "embedding";
    public const string Ready = "ready";
    /// <summary>Set by KnowledgeService when parsing or embedding fails; the error is kept with it.</summary>
    public const string Failed = "failed";
}

/// <summary>Document kinds as <see cref="DocumentParser.KindOf"/> returns them.</summary>
public static class Kinds
{
    public const string Pdf = "PDF";
    public const string Word = "文档";
    public const string Slides = "演示文稿";
    public const string Sheet = "表格";
    public const string Epub = "电子书";
    public const string Web = "网页";
    public const string Picture = "图片";
    public const string Text = "代码·文本";
}

/// <summary>Names of the embedding weights the engine reports.</summary>
public static class ModelNames
{
    public const string MiniLm = "MiniLm";
    public const string Embedding = "Embedding";
}
