using System;

namespace Telranor.Forms
{
    /// <summary>
    /// Makes the containers of a form: empty ones, or from an item read from the form file.
    /// </summary>
    public class ContainerFactory
    {
        private readonly FormControl _form;

        public ContainerFactory(FormControl form)
        {
            _form = form;
        }

        public ContainerControl CreateContainer(Info.Control control)
        {
            // Undefined and Separator have no container
            ContainerControl.Types type;
            if (!Enum.TryParse(control.Type.ToString(), out type))
            {
                return null;
            }

            ContainerControl container = CreateContainer(type);
            control.ApplyToControl(container);
            return container;
        }

        public ContainerControl CreateContainer(ContainerControl.Types type)
        {
            return new ContainerControl(type, _form);
        }
    }
}
