/*
 * Reads, registers and deletes named tasks. Read also returns the last run time and result through
 * out parameters.
 */
namespace Dadeum;

using System;

interface IStartupTasks
{
    string Read(string name, out DateTime lastRun, out int lastResult);
    void Register(string name, string xml, string sid);
    void Delete(string name);
}
