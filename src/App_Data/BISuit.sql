-- The schedule center's own tables and functions (PostgreSQL); safe to load again.

CREATE TABLE IF NOT EXISTS service_registry (
    service_category text NOT NULL, task_category text NOT NULL, env_type text NOT NULL, host_name text NOT NULL,
    invoke_url text NOT NULL, invoke_method text, register_time timestamptz NOT NULL DEFAULT clock_timestamp(),
    PRIMARY KEY (service_category, task_category, env_type, host_name));

-- Schedules and their tasks are written by the suite's other programs.
CREATE TABLE IF NOT EXISTS schedule (schedule_id text PRIMARY KEY, schedule_name text);

CREATE TABLE IF NOT EXISTS schedule_task (
    schedule_id text NOT NULL REFERENCES schedule, task_id text NOT NULL, service_category text NOT NULL,
    task_category text NOT NULL, step_no int NOT NULL, PRIMARY KEY (schedule_id, task_id));

CREATE TABLE IF NOT EXISTS exec_case (
    exec_case_id text PRIMARY KEY DEFAULT gen_random_uuid()::text, schedule_id text NOT NULL REFERENCES schedule,
    status text NOT NULL DEFAULT '挂起', create_time timestamptz NOT NULL DEFAULT now());

CREATE TABLE IF NOT EXISTS exec_task (
    exec_task_id text PRIMARY KEY DEFAULT gen_random_uuid()::text, exec_case_id text NOT NULL REFERENCES exec_case,
    task_id text NOT NULL, service_category text NOT NULL, task_category text NOT NULL, step_no int NOT NULL,
    status text NOT NULL DEFAULT '挂起', message text, progress int, update_time timestamptz);

CREATE TABLE IF NOT EXISTS service_invoking (
    invoking_id serial PRIMARY KEY, slave_service_uri text, invoke_url text, exec_case_id text, exec_task_id text,
    invoke_time timestamptz NOT NULL DEFAULT now());

CREATE TABLE IF NOT EXISTS svc_ops_log (
    log_id serial PRIMARY KEY, service_category text, task_category text, ref_id text, exec_task_id text, task_id text,
    slave_service_uri text, action_name text, invoke_url text, step_no int, success bool, message text, retry_times int,
    log_time timestamptz NOT NULL DEFAULT now());

-- procEXECInitiateExecCase: a new case with one task per task of the schedule; '' when it has none.
CREATE OR REPLACE FUNCTION exec_initiate_exec_case(p_schedule_id text) RETURNS text AS $$
DECLARE v_case text;
BEGIN
    IF NOT EXISTS (SELECT 1 FROM schedule_task WHERE schedule_id = p_schedule_id) THEN RETURN ''; END IF;
    INSERT INTO exec_case (schedule_id) VALUES (p_schedule_id) RETURNING exec_case_id INTO v_case;
    INSERT INTO exec_task (exec_case_id, task_id, service_category, task_category, step_no)
        SELECT v_case, task_id, service_category, task_category, step_no FROM schedule_task WHERE schedule_id = p_schedule_id;
    RETURN v_case;
END $$ LANGUAGE plpgsql;

-- procEXECGetNextStepTaskList: tasks run by step number; a step's tasks are handed out (挂起 -> 就绪)
-- once every earlier task is 完全完成. The case is 就绪 when it hands out tasks, 挂起 while it waits,
-- 完全完成 when every task is; with a task in 错误 and none running, 部分完成 or 错误.
CREATE OR REPLACE FUNCTION exec_get_next_step_task_list(p_exec_case_id text,
    OUT pre_status text, OUT case_status text, OUT ready_tasks text) AS $$
DECLARE v_all int; v_running int; v_done int; v_error int; v_step int;
BEGIN
    SELECT status INTO pre_status FROM exec_case WHERE exec_case_id = p_exec_case_id FOR UPDATE;
    IF NOT FOUND THEN RETURN; END IF;
    SELECT count(*), count(*) FILTER (WHERE status = '就绪'), count(*) FILTER (WHERE status = '完全完成'),
           count(*) FILTER (WHERE status = '错误'), min(step_no) FILTER (WHERE status = '挂起')
      INTO v_all, v_running, v_done, v_error, v_step FROM exec_task WHERE exec_case_id = p_exec_case_id;
    ready_tasks := '';
    IF v_error > 0 AND v_running = 0 THEN
        case_status := CASE WHEN v_done > 0 THEN '部分完成' ELSE '错误' END;
    ELSIF v_done = v_all THEN
        case_status := '完全完成';
    ELSIF v_step IS NOT NULL AND NOT EXISTS (SELECT 1 FROM exec_task WHERE exec_case_id = p_exec_case_id
            AND step_no < v_step AND status <> '完全完成') THEN
        WITH t AS (UPDATE exec_task SET status = '就绪', update_time = now()
                   WHERE exec_case_id = p_exec_case_id AND step_no = v_step AND status = '挂起' RETURNING *)
        SELECT string_agg(concat_ws(':', exec_task_id, task_category, service_category, step_no, task_id), ',' ORDER BY task_id)
          INTO ready_tasks FROM t;
        case_status := '就绪';
    ELSE
        case_status := '挂起';
    END IF;
    UPDATE exec_case SET status = case_status WHERE exec_case_id = p_exec_case_id;
END $$ LANGUAGE plpgsql;
