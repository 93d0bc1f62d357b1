/*
 * Declares a speech driver: open a file for an int handle, play it, test whether an instance
 * stopped, and close the handle.
 */
namespace QUAVIRA.Core.Speech;

public interface ISpeechDriver
{
    int Open(string path);
    int Play(int handle, short kind, int speaker);
    bool Stopped(int handle, int instance);
    void Close(int handle);
}
