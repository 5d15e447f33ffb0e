/*
 * Declares a void delegate type that takes a file path and text.
 */
namespace BuildToolV2
{
    delegate void BackupExistingThenWritetoFileDelegate(string file, string stringToAppend);
}
