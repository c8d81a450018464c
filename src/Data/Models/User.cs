/*
 * A MongoDB user document keyed by identity, with its creation time.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace ninja.zalronex.lib.Data.Models;
public class User
{
    [BsonId]
    public string Identity { get; set; }
	public DateTime Created { get; set; }
}
