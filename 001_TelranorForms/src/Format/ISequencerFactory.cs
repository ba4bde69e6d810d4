/*
 * Contract that builds a Sequencer from a definition string and a form guid.
 */
namespace Telranor.Forms.Format
{
	public interface ISequencerFactory
    {
        Sequencer Create(string sequencerString, string formGuid);
    }
}
