@echo off
rem Sube el ZIP de la Digitalizacion Certificada por FTP con WinSCP (cliente de linea de comandos).
rem %1: URL ftp://usuario:clave@servidor/ruta/  (carpeta remota de destino)
rem %2: ruta local del ZIP
rem El log de WinSCP queda en c:\MQ_CynoVo\rs_log.log, que la pagina revisa al terminar.
"C:\Program Files (x86)\WinSCP\WinSCP.com" /ini=nul /log="c:\MQ_CynoVo\rs_log.log" /command "option batch abort" "option confirm off" "open %1" "put %2" "exit"
