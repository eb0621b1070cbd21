/*
 * Reads a novel either from a text argument or from a TXT file and checks its length. For files, a
 * UTF-16 byte-order mark picks that encoding; otherwise the bytes are decoded as strict UTF-8 or
 * as GB18030. GenerateAsync cleans and splits the text into chunks, then has the gateway extract
 * notes from each chunk, merging them when they grow large. It asks for a blueprint from those
 * notes, or from the whole text if there is only one chunk, flags invented people, and builds the
 * world state with an origin record that carries a SHA-256 of the source.
 */
using System.Security.Cryptography;
using System.Text;
using WorldEvolution.App.AI;
using WorldEvolution.App.Simulation;

namespace WorldEvolution.Bridge;

public sealed class NovelWorldGenerator(AiGateway gateway) {
    public const int ChunkCharacters = 100_000;
    public const int MaximumCharacters = 12_000_000;
    public static async Task<string> ReadTextAsync(string? text,string? path,CancellationToken token=default) {
        // Only one source may be given; if both are blank, text stays null and fails the
        // 80-character check.
        if(!string.IsNullOrWhiteSpace(text)&&!string.IsNullOrWhiteSpace(path))throw new InvalidDataException("请选择小说文件或输入文本其中一种。");
        if(!string.IsNullOrWhiteSpace(path)){path=Path.GetFullPath(path);
            if(!Path.GetExtension(path).Equals(".txt",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("目前支持TXT小说文件，请先将其他格式导出为TXT。");
            if(!File.Exists(path))throw new InvalidDataException("小说文件不存在。");if(new FileInfo(path).Length>48_000_000)throw new InvalidDataException("小说文件过大，目前最多支持1200万字。");
            var bytes=await File.ReadAllBytesAsync(path,token);
            // FF FE selects little-endian UTF-16 and FE FF big-endian, and the two mark bytes are
            // skipped.
            if(bytes.Length>=2&&((bytes[0]==0xff&&bytes[1]==0xfe)||(bytes[0]==0xfe&&bytes[1]==0xff)))text=(bytes[0]==0xff?Encoding.Unicode:Encoding.BigEndianUnicode).GetString(bytes,2,bytes.Length-2);
            else{Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);var gb18030=Encoding.GetEncoding(54936,EncoderFallback.ExceptionFallback,DecoderFallback.ExceptionFallback);
                try{text=new UTF8Encoding(false,true).GetString(bytes).TrimStart('\uFEFF');
                    var bom=bytes.Length>=3&&bytes[0]==0xef&&bytes[1]==0xbb&&bytes[2]==0xbf;
                    int han(string s)=>s.Count(c=>c>=0x4e00&&c<=0x9fff);
                    var utf8HanCount=han(text);
                    // Valid UTF-8 with Han characters under a tenth of its length, for example 50
                    // in 1000, is retried as GB18030 unless a UTF-8 mark was present.
                    if(!bom&&utf8HanCount<text.Length/10){
                        try{var legacy=gb18030.GetString(bytes);var legacyCount=han(legacy);
                            // The GB18030 reading replaces the UTF-8 one only if it has at least 8
                            // Han characters, over 35% of its length, and more than three times
                            // the UTF-8 count.
                            if(legacyCount>=8&&legacyCount>legacy.Length*.35&&legacyCount>utf8HanCount*3)text=legacy;}
                        catch(DecoderFallbackException){}}}
                catch(DecoderFallbackException){text=gb18030.GetString(bytes);}}}
        text=(text??"").Trim();if(text.Length<80)throw new InvalidDataException("请提供至少80字的小说内容或世界设定。");
        if(text.Length>MaximumCharacters)throw new InvalidDataException("小说过长，目前最多支持1200万字；请选取同一世界的相关卷。");
        if(text.Contains('\0'))throw new InvalidDataException("文件不是有效的小说文本。");
        return text;
    }
    internal static IReadOnlyList<string> Split(string text) {
        // A chunk normally ends ChunkCharacters after start; when text remains, the cut moves to
        // just after the last newline in the final 1800 characters, e.g. a newline at 99500 gives
        // end 99501.
        var chunks=new List<string>();for(int start=0;start<text.Length;) {int end=Math.Min(text.Length,start+ChunkCharacters);if(end<text.Length) {
            // With no usable newline, the cut steps back one character so it does not split a
            // surrogate pair.
            var paragraph=text.LastIndexOf('\n',end-1,Math.Min(1800,end-start));if(paragraph>start)end=paragraph+1;else if(char.IsHighSurrogate(text[end-1]))end--;}
            chunks.Add(text[start..end]);start=end;}
        return chunks;
    }

    public async Task<(WorldState state, NovelWorldBlueprint blueprint)> GenerateAsync(string title,string sourceName,string text,int seed,Func<string, Task>? progress = null,CancellationToken token=default) {
        Task status(string message)=>progress is null?Task.CompletedTask:progress(message);
        // Text passed in here goes through the same trim, length and null-character checks as file
        // input.
        text=await ReadTextAsync(text,null,token);
        if(title.Length>100)throw new InvalidDataException("小说名称不能超过100字。");
        var chunks=Split(text);
        var material=text;
        if(chunks.Count>1) {
            var notes=new List<string>();
            for(int i=0;i<chunks.Count;i++) {
                token.ThrowIfCancellationRequested();
                await status($"DeepSeek 正在读取小说 · {i+1}/{chunks.Count} 段");
                notes.Add($"材料第{i+1}段：\n"+await gateway.ExtractNovelNotesAsync(title,chunks[i],i+1,chunks.Count,token));
                // Once the notes pass 40000 characters, they collapse into one merged note, and
                // later chunks append after it.
                if(notes.Sum(n=>n.Length)>40000) {await status("DeepSeek 正在合并地点、势力与人物");notes=[await gateway.MergeNovelNotesAsync(string.Join("\n\n",notes),token)];}
            }
            material=string.Join("\n\n",notes);
        }
        await status("DeepSeek 正在生成地图布局与小说开局");
        var blueprint=await gateway.GenerateNovelBlueprintAsync(title,material,token);
        MarkSandboxPeople(blueprint,text);
        token.ThrowIfCancellationRequested();
        await status("正在校验小说数据并构造地图");
        // The hash covers the UTF-8 bytes of the trimmed text, not the original file bytes.
        var origin=new NovelWorldOrigin{Title=blueprint.Title,Opening=blueprint.Opening,SourceName=sourceName,
            SourceSha256=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))),SourceCharacters=text.Length,
            ExtractedChunks=chunks.Count,Assumptions=[.. blueprint.Assumptions]};
        return (CultivationEngine.CreateFromNovel(seed,blueprint,origin),blueprint);
    }
    internal static void MarkSandboxPeople(NovelWorldBlueprint blueprint, string source) {
        foreach(var person in blueprint.People) {
            // Matching is an ordinal substring test, so a name spelled differently from the source
            // is treated as an addition.
            if (!source.Contains(person.Name, StringComparison.Ordinal))
                person.IsSandboxAddition = true;
        }
    }
}
