namespace L2.launcher
{
    /// <summary>
    /// Операции кнопки Upd_btn (порядок элементов Check_options)
    /// </summary>
    enum CHECK_OPTIONS
    {
        UPDATE = 0 /* проверка файлов; следующий элемент - загрузка клиента */
    }

    /// <summary>
    /// Языки интерфейса (порядок элементов CB_language)
    /// </summary>
    enum LANGUAGE
    {
        RUSSIAN = 0 /* следующий элемент - английский */
    }
}
