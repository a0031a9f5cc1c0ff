using System;

namespace PelleTo
{
    class Action
    {
        private string _action;
        private string _item_id;

        public string action
        {
            get { return _action; }
            set { _action = value; }
        }
        public string item_id
        {
            get { return _item_id; }
            set { _item_id = value; }
        }
        public Action(string accion, string idElemento)
        {
            _action = accion;
            _item_id = idElemento;
        }
    }
}
