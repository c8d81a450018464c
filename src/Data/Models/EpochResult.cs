/*
 * Holds one identity's shuriken count, pool share and payout transaction state for a single epoch.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace ninja.zalronex.lib.Data.Models;
public class EpochResult
{
    private string? _id;

    [BsonId]
    public string Id {
        get
        {
            // The id is built once, on first read: Identity "A" with Epoch 5 gives "A-5", and
            // later changes to either property don't alter it.
            return _id ?? (_id = $"{Identity}-{Epoch}");
        }
        set
        {
            _id = value;
        }
    }
    public string Identity { get; set; }
    public int Epoch { get; set; }

    public long Shurikens { get; set; }

    public double PoolShare { get; set; }

    public string? TransactionId { get; set; }
    public int TransactionTick { get; set; }
    public DateTime? TransactionSent { get; set; }
    public DateTime? TransactionConfirmed { get; set; }
    public bool IsPaid { get; set; }
}
