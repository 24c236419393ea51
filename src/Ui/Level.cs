/*
 * Declares four status levels with fixed values, from Waiting (0) to Problem (3).
 */
namespace RangeRat.Ui;

public enum Level
{
    Waiting = 0,
    Working = 1,
    Good = 2,
    Problem = 3,
}
