/*
 * Lists three read states; Absent is zero, so a default value is Absent.
 */
namespace PRIVIVIK;

public enum SacReadState
{
    Absent,
    Damaged,
    Present,
}
