/// <summary>
/// Holds a caller-supplied long array, a sign flag and a length field; GetData returns the stored
/// array reference.
/// </summary>
public class BigInteger
{
    //maximum length of the BigInteger in uints (4 bytes)
    private const int maxLength = 256;

    //actual length of this BigInteger
    public int dataLength;

	public long[] GetData()
	{
		return this.data;
	}

	private long[] data = null;

    //whether this BigInteger is negative or not
    public bool isNeg = false;

    public BigInteger(long[] data)
    {
        this.data = data;
    }
}
