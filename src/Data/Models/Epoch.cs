/*
 * Stores an epoch configuration in MongoDB and uses the inherited Epoch number as the document id.
 */
using MongoDB.Bson.Serialization.Attributes;
using ninja.zalronex.lib.Model;

namespace ninja.zalronex.lib.Data.Models;

public class Epoch : NinjaConfiguration
{
    [BsonId]
    public int Id {
        get
        {
            return Epoch;
        }
        set
        {
            Epoch = value;
        }
    }
}
