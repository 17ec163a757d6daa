/*
 * Holds a ТипКонтейнер of messages and processes it by passing each message to
 * XMLCommandInfo.SaveObjectInfo. The replies from every message are merged into one new container.
 * Both constructors fall back to an empty container, so the wrapped container is never null.
 * Processing continues past a failed message, so the result flag and oprStatus report failures,
 * with oprStatus holding the status of the last one that failed.
 */
using System.Collections.Generic;
using System.Linq;
using RFIDTools.XMLTools;

namespace RFIDTools.SerializedObjects
{
    /// <summary>
    /// Контейнер сообщений системы EFID
    /// </summary>
    public class XMLCommandContainer : SerializedEfidObject
    {
        private ТипКонтейнер commandContainer = null;

        public override object SerializedObject { get { return this.commandContainer; } }
        public ТипКонтейнер CommandContainer { get { return this.commandContainer; } }

        public XMLCommandContainer()
        {
            this.SetEmptyContainer();
        }
        public XMLCommandContainer(ТипКонтейнер commandContainer)
        {
            if (commandContainer == null)
                this.SetEmptyContainer();
            else
                this.commandContainer = commandContainer;
        }
        public void SetEmptyContainer()
        {
            this.commandContainer = new ТипКонтейнер();
        }

        /// <summary>
        /// Добавляет в контейнер новое пустое сообщение и возвращает его для заполнения
        /// </summary>
        public типСообщение AddObject()
        {
            return AddObject(new типСообщение());
        }

        /// <summary>
        /// Добавляет сообщение в конец контейнера
        /// </summary>
        public типСообщение AddObject(типСообщение message)
        {
            // Arrays have a fixed size, so the array is copied to a list, extended and rebuilt. A
            // null array starts as an empty list. Example: a container with two messages ends with
            // three, and the new one is last.
            List<типСообщение> tmpArr = this.commandContainer.Сообщение == null ? new List<типСообщение>() : this.commandContainer.Сообщение.ToList();
            tmpArr.Add(message);
            this.commandContainer.Сообщение = tmpArr.ToArray();
            return message;
        }

        /// <summary>
        /// Обрабатывает каждое сообщение контейнера и собирает их ответы в один контейнер.
        /// Возвращает false, если хотя бы одно сообщение не обработано; oprStatus - последняя ошибка
        /// </summary>
        public override bool SaveObjectInfo(out XMLCommandContainer replyData, out string oprStatus)
        {
            bool result = true;
            replyData = new XMLCommandContainer();
            oprStatus = string.Empty;
            // With no message array, the method returns true with an empty reply container and an
            // empty status.
            if (this.commandContainer.Сообщение == null)
                return result;
            foreach (типСообщение message in this.commandContainer.Сообщение)
            {
                XMLCommandContainer messageReply;
                string messageStatus;
                if (!new XMLCommandInfo(message).SaveObjectInfo(out messageReply, out messageStatus))
                {
                    result = false;
                    oprStatus = messageStatus;
                }
                // Replies are merged even when the message failed, so a failing message can still
                // add its replies to replyData.
                if (messageReply.CommandContainer.Сообщение != null)
                    foreach (типСообщение reply in messageReply.CommandContainer.Сообщение)
                        replyData.AddObject(reply);
            }
            return result;
        }
    }
}
