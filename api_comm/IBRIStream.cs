/*
 * Contract for a source that returns one frame of float samples per read.
 */
namespace api_comm
{
    interface IBRIStream
    {
        float[] readData(out int DataLost);
    }
}
