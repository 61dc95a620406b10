using System.Text.Json.Serialization;

namespace Syrinix.Services.Batch;

/// <summary>
/// 一整份批量任务。
/// </summary>
public sealed class BatchTask
{
    /// <summary>模板名。</summary>
    public string Template { get; set; } = BatchPlan.DefaultTemplate;

    /// <summary>用户自然语言补充说明。</summary>
    public string Instruction { get; set; } = "";

    /// <summary>输出字段。</summary>
    public List<BatchOutput> Outputs { get; set; } = [];

    /// <summary>跳过逻辑。</summary>
    public List<string> Skip { get; set; } = [];

    /// <summary>是否让模型展开思考。</summary>
    public bool Thinking { get; set; }

    /// <summary>每行自校验轮数。</summary>
    public int Refine { get; set; } = 0;
}

/// <summary>
/// 批量任务模板。
/// </summary>
public sealed record BatchTemplate(string Id, string Name, string Icon, string Blurb, string Instruction, BatchOutput[] Outputs);

/// <summary>Where a new batch task starts.</summary>
public static class BatchPlan
{
    /// <summary>The template id of a task nobody has picked a template for.</summary>
    public const string DefaultTemplate = "custom";
}
