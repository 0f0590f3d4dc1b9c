/*
 * Runs a line-based JSON-RPC loop over standard input and output that exposes the workspace tools
 * to an automation client. Run checks its arguments and the enable flag, holds an exclusive lock
 * file in the workspace, then answers one request per line: initialize, ping and tools/list
 * directly, and tools/call through ToolResult to the session.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
namespace VectorForms{
public static class Mcp
{
    public static int Run(string[] args)
    {
        var i = Array.IndexOf(args, "--workspace"); if (i < 0 || i + 1 >= args.Length) throw new InvalidDataException("Use --mcp --workspace <existing dedicated folder>.");
        if (!File.Exists(Path.Combine(Program.Root, "mcp.enabled"))) throw new InvalidOperationException("MCP disabled.");
        var folder = Path.GetFullPath(args[i+1]);
        // FileShare.None makes a second server on the same folder fail to open the lock, and the
        // using keeps it held until Run returns.
        using var sessionLock=new FileStream(Path.Combine(folder,".session.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        var session = new AutomationSession(folder); using var input = new StreamReader(Console.OpenStandardInput()); using var output = new StreamWriter(Console.OpenStandardOutput()){AutoFlush=true};
        string? line;
        while ((line = input.ReadLine()) is not null) {
            object? id = null;
            // Lines without an id are notifications and get no reply; the id is cloned because the
            // parsed document is disposed when the block ends.
            try { if(line.Length>48*1024*1024)throw new InvalidDataException("Request exceeds 48 MB.");using var req = JsonDocument.Parse(line); var root = req.RootElement; if(!root.TryGetProperty("id",out var idElement))continue; id=idElement.Clone(); var method=root.GetProperty("method").GetString();
                object result = method switch { "initialize"=>new {protocolVersion="2024-11-05",capabilities=new{tools=new { }},serverInfo=new{name="vector-form-designer",version=Program.Version}}, "ping"=>new{}, "tools/list"=>new{tools=Schemas()}, "tools/call"=>ToolResult(session,root.GetProperty("params")), _=>throw new NotSupportedException("Unsupported method.")};
                output.WriteLine(JsonSerializer.Serialize(new{jsonrpc="2.0",id,result})); }
            catch (Exception ex) { output.WriteLine(JsonSerializer.Serialize(new{jsonrpc="2.0",id,error=new{code=ex switch{JsonException=>-32700,NotSupportedException=>-32601,_=>-32602},message=ex.Message}})); }
        }
        return 0;
    }
    private static object ToolResult(AutomationSession s, JsonElement p)
    { try { var result = s.Call(p.GetProperty("name").GetString()!, p.TryGetProperty("arguments",out var args)?args:JsonSerializer.SerializeToElement(new{})); return new { content=new[]{new{type="text",text=JsonSerializer.Serialize(result)}}, isError=false }; }
      catch (Exception ex) { return new { content=new[]{new{type="text",text=ex.Message}}, isError=true }; } }
    private static object[] Schemas()
    { var names = new[]{"inspect","replace_document","undo","redo","save","export_pdf"}; var list=new List<object>();
      // Every tool but inspect requires expectedRevision, matching the session's check, and
      // additionalProperties false declares no other arguments.
      foreach(var n in names){var props=new Dictionary<string,object>();var req=new List<string>(); if(n!="inspect"){props["expectedRevision"]=new{type="integer"};req.Add("expectedRevision");} if(n=="replace_document"){props["document"]=new{type="object",description="Full VectorFormDesigner v3 document, obtained from inspect and modified as data."};req.Add("document");} if(n is "save" or "export_pdf"){props["path"]=new{type="string",description="Relative file path inside the dedicated workspace."};req.Add("path");} if(n=="export_pdf"){props["requestId"]=new{type="string",description="Stable per-export retry identity. Retained for this session only."};req.Add("requestId");} list.Add(new{name=n,description=n=="inspect"?"Read separate workspace document, revision, version and findings.":"Validated separate-workspace operation: "+n,inputSchema=new{type="object",properties=props,required=req,additionalProperties=false}});}
      return list.ToArray(); }
}
}
