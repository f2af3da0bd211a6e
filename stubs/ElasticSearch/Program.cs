// Stands in for an Elasticsearch 7.17 node, in memory and on loopback: it knows only the requests that
// this library sends through NEST, and answers any other with a 400 so that it is seen.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

ElasticSearchStandIn.Build(args).Run();

public static class ElasticSearchStandIn
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:9200");
        var app = builder.Build();

        // Index name, then document id, then the document.
        var indices = new Dictionary<string, Dictionary<string, JsonNode>>();

        bool Store(string index, string id, JsonNode document)
        {
            lock (indices)
            {
                if (!indices.TryGetValue(index, out var documents)) indices[index] = documents = new();
                var created = !documents.ContainsKey(id);
                documents[id] = document;
                return created;
            }
        }

        // NEST refuses a node that does not name itself Elasticsearch.
        app.Use((context, next) =>
        {
            context.Response.Headers["X-Elastic-Product"] = "Elasticsearch";
            return next(context);
        });

        app.MapGet("/", () => Results.Json(new { version = new { number = "7.17.0" } }));

        app.MapPut("/{index}/_doc/{id}", async (string index, string id, HttpRequest request) =>
        {
            var created = Store(index, id, await JsonNode.ParseAsync(request.Body));
            return Results.Json(new { _index = index, _id = id, result = created ? "created" : "updated" },
                statusCode: created ? 201 : 200);
        });

        // Pairs of lines: the action with its index and id, then the document.
        app.MapPost("/_bulk", async (HttpRequest request) =>
        {
            var lines = (await new StreamReader(request.Body).ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var items = new List<object>();
            for (var i = 0; i + 1 < lines.Length; i += 2)
            {
                // Only the index action is handled, unlike Elasticsearch, which also takes create,
                // update and delete in a bulk request. An unpaired last line is dropped without a
                // word.
                var (action, meta) = JsonNode.Parse(lines[i]).AsObject().Single();
                if (action != "index") return Error($"bulk action [{action}] is not supported");
                string index = meta["_index"].ToString(), id = meta["_id"].ToString();
                var created = Store(index, id, JsonNode.Parse(lines[i + 1]));
                items.Add(new { index = new { _index = index, _type = "_doc", _id = id, status = created ? 201 : 200, result = created ? "created" : "updated" } });
            }
            // errors is always false, and all items are reported as stored.
            return Results.Json(new { took = 0, errors = false, items });
        });

        app.MapPost("/{index}/_search", async (string index, HttpRequest request) =>
        {
            try
            {
                var body = (await JsonNode.ParseAsync(request.Body)).AsObject();
                // Only these four body keys are accepted, while Elasticsearch accepts many more.
                var unknown = body.Select(x => x.Key).Except(new[] { "query", "sort", "from", "size" }).FirstOrDefault();
                if (unknown != null) throw new NotSupportedException($"unknown key [{unknown}] in the search");

                // The index may be a pattern, where * stands for any run of characters.
                var pattern = new Regex("^" + Regex.Escape(index).Replace("\\*", ".*") + "$");
                List<(string Index, string Id, JsonNode Source)> hits;
                lock (indices)
                {
                    // A name without * that matches no index gives an empty result here, unlike
                    // Elasticsearch, which answers 404 index_not_found_exception.
                    hits = indices.Where(x => pattern.IsMatch(x.Key))
                        .SelectMany(x => x.Value.Select(document => (x.Key, document.Key, document.Value)))
                        .Where(x => body["query"] == null || Matches(body["query"], x.Item3))
                        .ToList();
                }

                var sorted = hits.OrderBy(x => 0);
                foreach (var sort in body["sort"]?.AsArray() ?? new JsonArray())
                {
                    var (field, options) = sort.AsObject().Single();
                    sorted = options?["order"]?.ToString() == "desc"
                        ? sorted.ThenByDescending(x => Value(x.Source[field]))
                        : sorted.ThenBy(x => Value(x.Source[field]));
                }
                var page = sorted.Skip((int?)body["from"] ?? 0).Take((int?)body["size"] ?? 10)
                    .Select(x => new { _index = x.Index, _id = x.Id, _source = x.Source });

                // relation is always "eq", whereas Elasticsearch by default counts up to 10,000
                // hits and then reports "gte".
                return Results.Json(new { took = 0, timed_out = false, hits = new { total = new { value = hits.Count, relation = "eq" }, hits = page } });
            }
            catch (Exception exception)
            {
                return Error(exception.Message);
            }
        });

        app.MapFallback(() => Error("this stand-in does not know the request"));

        return app;
    }

    private static IResult Error(string reason)
    {
        return Results.Json(new { error = new { type = "parsing_exception", reason }, status = 400 }, statusCode: 400);
    }

    private static bool Matches(JsonNode query, JsonNode source)
    {
        var (type, clause) = query.AsObject().Single();
        switch (type)
        {
            // Only must: every clause matches.
            case "bool":
                // Elasticsearch's bool also takes should, filter and must_not, which this stub
                // rejects.
                return clause.AsObject().All(x => x.Key == "must"
                    ? x.Value.AsArray().All(inner => Matches(inner, source))
                    : throw new NotSupportedException($"[bool] does not support [{x.Key}]"));

            case "range":
                var (field, bounds) = clause.AsObject().Single();
                var value = Value(source[field]);
                return value != null && bounds.AsObject().All(bound =>
                {
                    var order = value.CompareTo(Value(bound.Value));
                    return bound.Key switch
                    {
                        "gte" => order >= 0,
                        "gt" => order > 0,
                        "lte" => order <= 0,
                        "lt" => order < 0,
                        _ => throw new NotSupportedException($"[range] does not support [{bound.Key}]")
                    };
                });

            // One quoted phrase that the field's whole text equals, ignoring case.
            case "query_string":
                var phrase = Regex.Match(clause["query"].ToString(), @"^""((?:[^""\\]|\\.)*)""$");
                if (!phrase.Success || clause.AsObject().Count != 2)
                    throw new NotSupportedException("[query_string] takes a default_field and one quoted phrase");
                // The whole field must equal the phrase here, whereas Elasticsearch matches an
                // analysed phrase anywhere in the field's text.
                return string.Equals(source[clause["default_field"].ToString()]?.ToString(),
                    Regex.Replace(phrase.Groups[1].Value, @"\\(.)", "$1"), StringComparison.OrdinalIgnoreCase);

            default:
                throw new NotSupportedException($"unknown query [{type}]");
        }
    }

    // Dates compare as dates, a date without an offset being UTC, and the rest as text.
    private static IComparable Value(JsonNode node)
    {
        var text = node?.ToString();
        return text == null ? null : DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) ? date : text;
    }
}
