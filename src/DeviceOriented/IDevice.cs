using System;
using System.Collections.Generic;
using System.ComponentModel;
using API;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// DTO устройства
    /// </summary>
    public interface IDevice : INotifyPropertyChanged
    {
        /// <summary>
        /// Вендор
        /// </summary>
        Vendor Vendor { get; }

        /// <summary>
        /// IP-адрес сетевого устройства
        /// </summary>
        string IP { get; set; }

        /// <summary>
        /// Mac-адрес сетевого устройства
        /// </summary>
        string Mac { get; set; }

        /// <summary>
        /// Порт
        /// </summary>
        int Port { get; set; }

        /// <summary>
        /// Пользователь
        /// </summary>
        string UserName { get; set; }

        /// <summary>
        /// Пароль
        /// </summary>
        string Password { get; set; }

        /// <summary>
        /// Loign ID
        /// </summary>
        string DeviceId { get; }

        /// <summary>
        /// Статус
        /// </summary>
        DeviceStatuses Status { get; }

        /// <summary>
        /// Каналы устройства
        /// </summary>
        IEnumerable<IChannel> Channels { get; }

        /// <summary>
        /// Количество портов аварийного входа тревоги
        /// </summary>
        byte AlarmInPortNum { get; }

        /// <summary>
        /// Количество портов аварийного выхода тревоги
        /// </summary>
        byte AlarmOutPortNum { get; }

        /// <summary>
        /// Количество локальных каналов (до 16 шт)
        /// </summary>
        byte ChannelNum { get; }

        /// <summary>
        /// Серийный номер (маска MAC latin)
        /// </summary>
        byte[] Serial { get; }

        /// <summary>
        /// Тип устройства
        /// </summary>
        DeviceTypes DeviceType { get; }

        /// <summary>
        /// Имя
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Read-only model name, reported separately from the Name set by the user.
        /// </summary>
        string ModelName { get; }

        /// <summary>
        /// Доступно ли управление ПТЗ
        /// </summary>
        bool PtzEnabled { get; }

        /// <summary>
        /// GUID устройтсва
        /// </summary>
        Guid DeviceGuid { get; }

        /// <summary>
        /// A read-only status text for the device, like IChannel.Message.
        /// </summary>
        string Message { get; }

        /// <summary>
        /// Ведёт ли устройство запись данных собственными средствами
        /// </summary>
        bool HasLocalRecords { get; }

        /// <summary>
        /// ID устройства
        /// </summary>
        long Id { get; }

        /// <summary>
        /// Авторизоваться
        /// </summary>
        /// <exception cref="SdkWrapperException"></exception>
        [Obsolete("В связи с переходом на асинхронный логин статусы устройства при данном подключении не обновляется")]
        void Authorize();

        /// <summary>
        /// Проверка подключения к устройству (без изменения статуса и защит от попыток повторных подключений)
        /// 
        /// Может быть использовано для подключения к устройству, которое за защитой от блокирования из-за перхода в запасные каналы.
        /// </summary>
        void TestConnection();

        /// <summary>
        /// Закрыть и освободить ресурсы устройства
        /// </summary>
        void Close();

        /// <summary>
        /// Асинхронная обертка для <see cref="Authorize"/> ожидающая ответа
        /// </summary>
        /// <param name="performOnlyOneAttempt">Попытаться выполнить только одну попытку соединения (без перехода на запасной канал)</param>
        void StartAuthorize(bool performOnlyOneAttempt = false);

        /// <summary>
        /// Когда завершилась авторизация
        /// </summary>
        event EventHandler<AuthorizationCompletedEventArgs> AuthorizationCompleted;

        /// <summary>
        /// Logout invalidates the device login ID and releases all resources associated with the login.
        /// Use SdkWrapperException.ErrorCode for more information if SdkWrapperException is thrown.
        /// </summary>
        /// <param name="whetherRemoveConnections">no restart attempts for any connections</param>
        void Logout(bool whetherRemoveConnections = false);

        /// <summary>
        /// Старт процедуры обновления названий каналов
        /// </summary>
        void StartUpdateChannelNames();

        /// <summary>
        /// Когда обновились имена каналов
        /// </summary>
        event EventHandler ChannelNamesUpdated;
        /// <summary>
        /// Raised when Status changes; it is separate from Disconnect and Reconnect below.
        /// </summary>
        event EventHandler<DeviceStatusChangedEventArgs> DeviceStatusChanged;

        /// <summary>
        /// Сопряженные подключения
        /// </summary>
        IEnumerable<DeviceConnection> DeviceConnections { get; }

        /// <summary>
        /// The VendorFactory tied to this device, exposed as read-only.
        /// </summary>
        VendorFactory Factory { get; }

        /// <summary>
        /// Потоки доступные к записи
        /// </summary>
        StreamTypes ExtraStreamNum { get; }

        /// <summary>
        /// Дата и время добавления устройства
        /// </summary>
        DateTime? AdditionDate { get; }

        /// <summary>
        /// Дата и время удаления устройства
        /// </summary>
        DateTime? RemovalDate { get; }

        /// <summary>
        /// Start login
        /// </summary>
        DeviceConnection StartLogin(bool performOnlyOneAttempt = false);

        /// <summary>
        /// Получить список имен каналов
        /// </summary>
        /// <returns>Список имен каналов</returns>
        List<string> GetChannelNames();

        /// <summary>
        /// Переподключиться
        /// </summary>
        void StartReconnect();

        /// <summary>
        /// Connection and video-stream events that carry no data; subscribers must read the state
        /// from the device themselves.
        /// </summary>
        event EventHandler Disconnect;
        event EventHandler Reconnect;
        event EventHandler VideoStreamLost;
        event EventHandler VideoStreamRecovery;
    }
}
