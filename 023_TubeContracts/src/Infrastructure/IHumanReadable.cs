/*
 * One method giving a text rendering of an object for people.
 */
namespace TubeContracts.Infrastructure;

public interface IHumanReadable
{
    string ToHumanReadableText();
}
